using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Branoria.sylatia;
using Xunit;

namespace Branoria.Tests
{
    /// <summary>sylatia run from bin/ on a program that mtcc builds, then the rules its jobs rest on.</summary>
    public class SylatiaTests
    {
        /// <summary>Opens the parser's steps on a dump, as the debugger reads llvm-dwarfdump's output.</summary>
        class Retriever : DebugInfoRetriever
        {
            public DebugInfoTable Info(string dump) => ParseDebugInfo(dump.Split('\n').ToList());
            public DebugLineTable Lines(DebugInfoTable info, string dump) => ParseDebugLine(info, dump.Split('\n').ToList());
        }

        [Fact]
        public void DwarfLocationListsFrameBaseAndLineTable()
        {
            var r = new Retriever();
            var info = r.Info(string.Join("\n",
                "0x00000000: Compile Unit: length = 0x00000050, format = DWARF32, version = 0x0004, abbr_offset = 0x0000, addr_size = 0x02 (next unit at 0x00000054)",
                "", "0x0000000b: DW_TAG_compile_unit",
                "              DW_AT_name\t(\"t.c\")", "              DW_AT_stmt_list\t(0x00000000)", "              DW_AT_comp_dir\t(\"/nonexistent\")",
                "", "0x00000024:   DW_TAG_subprogram",
                "                DW_AT_low_pc\t(0x0020)", "                DW_AT_high_pc\t(0x0040)",
                "                DW_AT_frame_base\t(DW_OP_reg4 R5R4)", "                DW_AT_name\t(\"f\")",
                "", "0x00000030:     DW_TAG_formal_parameter",
                "                  DW_AT_location\t(0x00000000: ",
                "                     [0x0020, 0x0024): DW_OP_reg14 R15R14",
                "                     [0x0024, 0x0030): DW_OP_fbreg +2)",
                "                  DW_AT_name\t(\"a\")",
                "", "0x00000040:     NULL",
                "", "0x00000041:   DW_TAG_variable", "                DW_AT_name\t(\"gone\")", "                DW_AT_location\t(DW_OP_addr 0x0)",
                "", "0x00000050:   NULL", ""));
            var f = info[0].DIES[0];
            Assert.Equal(ExRegister.R5R4, f.FrameBase);
            var a = f.DIES[0];
            Assert.Equal(ExRegisterNum.ER14, a.Location.GetCorrespondingLocationRange(0x22).DwarfExpression.GetTargetExRegisterNum());
            Assert.Equal(ExRegisterNum.None, a.Location.GetCorrespondingLocationRange(0x24).DwarfExpression.GetTargetExRegisterNum());
            Assert.Null(a.Location.GetCorrespondingLocationRange(0x30));
            Assert.True(info[0].DIES[1].IsGcTarget);

            var lines = r.Lines(info, string.Join("\n",
                "debug_line[0x00000000]", "file_names[  1]:", "           name: \"t.c\"", "      dir_index: 0",
                "Address            Line   Column File   ISA Discriminator Flags",
                "0x0000000000000020      3      0      1   0             0  is_stmt",
                "0x0000000000000020      3      5      1   0             0  is_stmt prologue_end",
                "0x0000000000000024      4      7      1   0             0 ",
                "0x0000000000000030      4      7      1   0             0  is_stmt end_sequence",
                "0x0000000000000000      9      0      1   0             0  is_stmt",
                "0x0000000000000004      9      0      1   0             0  is_stmt end_sequence", "")).Values.Single();
            Assert.Equal(new uint[] { 0x20, 0x24, 0x30, 0, 4 }, lines.Select(l => l.Address));
            Assert.Equal(DebugLineFlag.is_stmt | DebugLineFlag.prologue_end, lines[0].Flag);
            Assert.Equal("/nonexistent/t.c", lines[0].AbsolutePath);
            Assert.Equal(new[] { false, false, false, true, true }, lines.Select(l => l.IsGcTarget));
        }

        [Fact]
        public void ExpressionEvaluatorTakesTheLongestOperationName()
        {
            var v = new Variable(0, null, null, "x", "x", null, null, 0) { TypeDie = new DebugInfoDIE { Size = 4 } };
            long Eval(params string[] ops) => new DwarfExpression(ops).EvaluateExpression(v, new DebugInfoDIE());
            Assert.Equal(8, Eval("DW_OP_lit5", "DW_OP_plus_uconst 0x3", "DW_OP_stack_value"));
            Assert.Equal(-1, Eval("DW_OP_consts -8", "DW_OP_consts 40", "DW_OP_shra", "DW_OP_stack_value"));
            Assert.Equal(0xffffff, Eval("DW_OP_consts -8", "DW_OP_consts 40", "DW_OP_shr", "DW_OP_stack_value"));
            Assert.Equal(6, Eval("DW_OP_lit9", "DW_OP_lit3", "DW_OP_minus", "DW_OP_lit2", "DW_OP_mul", "DW_OP_lit2", "DW_OP_div", "DW_OP_stack_value"));
            Assert.Equal(0x8000, Eval("DW_OP_addr 0x8000"));
        }

        [Fact]
        public void DebugClockOptionTakesHzKhzMhzGhz()
        {
            var toClock = typeof(DebugInfo).Assembly.GetType("Branoria.sylatia.Program").GetMethod("ToDebugClock", BindingFlags.NonPublic | BindingFlags.Static);
            uint Clock(string s) => (uint)toClock.Invoke(null, new object[] { s });
            Assert.Equal(1500000u, Clock("1.5MHz"));
            Assert.Equal(400000u, Clock("400khz"));
            Assert.Equal(2000000000u, Clock("2GHz"));
            Assert.Equal(100u, Clock("100Hz"));
            Assert.Equal(1000000u, Clock("12"));
            Assert.Equal(1000000u, Clock(null));
            Assert.Throws<TargetInvocationException>(() => Clock("fastMHz"));
        }
    }
}
