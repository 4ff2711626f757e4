/*
 * Builds a MemoryProtocol from an XML document in a fixed order: declared parameters first, then
 * caller overrides, then computed expressions, then memory blocks. The blocks' attributes and
 * command sequences may refer to any of the earlier values by a $-prefixed name. ResolveSymbol
 * turns either a literal or a $name into a number. ResolveExpression stores the result of a
 * two-operand function as a new temporary parameter, and BuildSequence flattens a block's nested
 * Sequence, Loop and If elements into a flat MemorySequence list. Each stage reads values set by
 * the one before, so reordering the stages changes what references resolve to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Branoria.Shared;
using Branoria.MtLoader.DebugAdapter;

namespace Branoria.MtLoader.Memory
{
    static class MemoryProtocolRepository
    {
        /// <summary> メモリ制御設定を XML から読み込むメソッド。 </summary>
        public static MemoryProtocol Load(string path, Dictionary<string, string> parametersToMerge)
        {
            MemoryProtocol protocol = new MemoryProtocol();

            XmlDocument xml = new XmlDocument();
            xml.Load(path);

            // The root element must be MemoryProtocol; otherwise loading fails with an
            // InvalidDataException carrying the file path.
            XmlNodeList rootNodes = xml.SelectNodes("MemoryProtocol");
            if (rootNodes.Count == 0)
            {
                throw new InvalidDataException(path);
            }
            protocol.Name = rootNodes[0].Attributes["name"].Value;

            XmlNodeList parameterNodes = xml.SelectNodes("MemoryProtocol/Parameters/Parameter");
            // Numbering continues after the constructor's two entries, so the first XML parameter
            // gets Order 2.
            int order = protocol.Parameters.Count;
            foreach (XmlElement node in parameterNodes)
            {
                string key = node.GetAttribute("name");
                MemoryParameter parameter = new MemoryParameter() { Order = order };

                // Type names match the enum ignoring case. Without a type attribute the parameter
                // is String, which makes its Value read as 0.
                parameter.Type = node.HasAttribute("type")
                    ? (MemoryParameterType)Enum.Parse(typeof(MemoryParameterType), node.GetAttribute("type"), true)
                    : MemoryParameterType.String;
                parameter.Description = node.HasAttribute("label") ? node.GetAttribute("label") : string.Empty;

                parameter.MinValue = node.HasAttribute("min") ? node.GetAttribute("min").ToDouble() : 0;
                parameter.MaxValue = node.HasAttribute("max") ? node.GetAttribute("max").ToDouble() : 255;
                parameter.StepValue = node.HasAttribute("step") ? node.GetAttribute("step").ToDouble() : 1;
                parameter.StringValue = node.HasAttribute("value") ? node.GetAttribute("value") : string.Empty;
                // Hidden parameters get Category 1, which is not negative. They are therefore not
                // temporary and still advance the order below.
                parameter.Category = node.HasAttribute("hidden") && (node.GetAttribute("hidden") == "true" || node.GetAttribute("hidden") == "1") ? 1 : 0;

                List<string> choices = new List<string>();
                foreach (XmlElement choice in node.SelectNodes("Choices/Choice"))
                {
                    if (choice.HasAttribute("value"))
                    {
                        string value = choice.GetAttribute("value");
                        // Choices with a missing or empty value are dropped, and Values is set
                        // only when at least one choice remains.
                        if (!string.IsNullOrEmpty(value))
                        {
                            choices.Add(value);
                        }
                    }
                }
                if (choices.Count > 0)
                {
                    parameter.Values = choices.ToArray();
                }

                // Dictionary.Add throws on a repeated name, including SETTINGS or PROGRAM_DATA
                // declared again in the XML.
                protocol.Parameters.Add(key, parameter);
                if (!parameter.IsTemporary)
                {
                    order++;
                }
            }



            // 追加パラメータで上書き
            foreach (KeyValuePair<string, string> pair in parametersToMerge)
            {
                // A key given with an empty or null value is stored as "1". Known keys keep their
                // parameter and only get new text; unknown keys are added as temporary entries.
                string newValue = string.IsNullOrEmpty(pair.Value) ? "1" : pair.Value;
                if (protocol.Parameters.ContainsKey(pair.Key))
                {
                    protocol.Parameters[pair.Key].StringValue = newValue;
                }
                else
                {
                    protocol.Parameters.Add(pair.Key, new MemoryParameter(pair.Key, newValue) { IsTemporary = true });
                }
            }

            // Expression からパラメータを作る
            foreach (XmlElement node in xml.SelectNodes("MemoryProtocol/Expressions/Expression"))
            {
                // Expressions are evaluated after the overrides and in document order, so each one
                // can use override values and the results of earlier expressions.
                string key = node.GetAttribute("name");
                string func = node.GetAttribute("function");
                string op1 = node.GetAttribute("op1");
                string op2 = node.GetAttribute("op2");
                ResolveExpression(key, func, op1, op2, protocol.Parameters);
            }

            // メモリブロック読み込み
            foreach (XmlElement node in xml.SelectNodes("MemoryProtocol/MemoryBlocks/MemoryBlock"))
            {
                // Blocks are read last so their address, size and sequence values can refer to
                // expression results.
                MemoryBlock block = new MemoryBlock();

                if (node.HasAttribute("address"))
                {
                    block.Address = (int)ResolveSymbol(node.GetAttribute("address"), protocol.Parameters);
                }

                if (node.HasAttribute("size"))
                {
                    block.Size = (int)ResolveSymbol(node.GetAttribute("size"), protocol.Parameters);
                }

                // A resolved value of 0 or below makes the getter fall back to Address, the same
                // as leaving the attribute out.
                if (node.HasAttribute("addressToWrite"))
                {
                    block.AddressToWrite = (int)ResolveSymbol(node.GetAttribute("addressToWrite"), protocol.Parameters);
                }

                if (node.HasAttribute("addressToRead"))
                {
                    block.AddressToRead = (int)ResolveSymbol(node.GetAttribute("addressToRead"), protocol.Parameters);
                }

                // Only the first element of each sequence kind is used; a kind missing from the
                // block leaves that list null.
                XmlNodeList initialSequenceNode = node.SelectNodes("InitialSequence");
                if (initialSequenceNode.Count > 0)
                {
                    block.InitialSequence = BuildSequence(initialSequenceNode[0].ChildNodes, protocol.Parameters);
                }

                XmlNodeList writeSequenceNode = node.SelectNodes("WriteSequence");
                if (writeSequenceNode.Count > 0)
                {
                    block.WriteSequence = BuildSequence(writeSequenceNode[0].ChildNodes, protocol.Parameters);
                }

                XmlNodeList readSequenceNode = node.SelectNodes("ReadSequence");
                if (readSequenceNode.Count > 0)
                {
                    block.ReadSequence = BuildSequence(readSequenceNode[0].ChildNodes, protocol.Parameters);
                }

                XmlNodeList finalSequenceNode = node.SelectNodes("FinalSequence");
                if (finalSequenceNode.Count > 0)
                {
                    block.FinalSequence = BuildSequence(finalSequenceNode[0].ChildNodes, protocol.Parameters);
                }

                protocol.MemoryBlocks.Add(block);
            }
            return protocol;
        }

        /// <summary> 式を解釈して、新しいパラメータを作って parameters に登録。 </summary>
        public static void ResolveExpression(string parameterName, string function, string leftOp, string rightOp, Dictionary<string, MemoryParameter> parameters)
        {
            // Both operands are resolved first, and a $name missing from parameters throws
            // KeyNotFoundException. An unrecognized function name leaves the result at 0.
            double value = 0;
            double lop = ResolveSymbol(leftOp, parameters);
            double rop = ResolveSymbol(rightOp, parameters);
            switch (function)
            {
                case "add":
                    value = lop + rop;
                    break;
                case "sub":
                    value = lop - rop;
                    break;
                case "mul":
                    value = lop * rop;
                    break;
                case "div":
                    value = lop / rop;
                    break;
                case "mod":
                    // Operands are truncated to int before the remainder, so 7.9 mod 3 gives 1.
                    value = (int)lop % (int)rop;
                    break;
                case "and":
                    // Bitwise functions cast both operands to UInt32 first; for example, 0x1234
                    // and 0xFF gives 0x34.
                    value = (UInt32)lop & (UInt32)rop;
                    break;
                case "or":
                    value = (UInt32)lop | (UInt32)rop;
                    break;
                case "xor":
                    value = (UInt32)lop ^ (UInt32)rop;
                    break;
            }

            // The indexer replaces any parameter of the same name, and the result is marked
            // temporary.
            parameters[parameterName] = new MemoryParameter(parameterName, value, true);
        }

        /// <summary> パラメータ参照記号（$ ではじめる）ならその値を、それ以外なら数値とみなして返す。 </summary>
        private static double ResolveSymbol(string symbol, Dictionary<string, MemoryParameter> parameters)
        {
            if (symbol[0] != '$')
            {
                return symbol.ToDouble();
            }
            // For example, $PAGE-SIZE looks up the PAGE-SIZE entry and returns its Value; a
            // missing name throws KeyNotFoundException.
            return parameters[symbol.Substring(1)].Value;
        }

        private static List<MemorySequence> BuildSequence(XmlNodeList nodes, Dictionary<string, MemoryParameter> parameters)
        {
            List<MemorySequence> sequences = new List<MemorySequence>();
            foreach (object nodeObject in nodes)
            {
                // Text, comment and other non-element children are skipped, and so are element
                // names other than the three below.
                XmlElement node = nodeObject as XmlElement;
                if (node != null)
                {
                    switch (node.Name)
                    {
                        case "Sequence":
                            // Enum names match ignoring case. value1 defaults to 0 and value2 to
                            // 0xff, and MemorySequence keeps them only for the types that use
                            // them.
                            CommandSequence type = (CommandSequence)Enum.Parse(typeof(CommandSequence), node.GetAttribute("type"), true);
                            DebugIfCommand command = (DebugIfCommand)Enum.Parse(typeof(DebugIfCommand), node.GetAttribute("command"), true);
                            int data = node.HasAttribute("value1") ? (int)ResolveSymbol(node.GetAttribute("value1"), parameters) : 0;
                            int mask = node.HasAttribute("value2") ? (int)ResolveSymbol(node.GetAttribute("value2"), parameters) : 0xff;
                            sequences.Add(new MemorySequence(type, command, data, mask));
                            break;

                        case "Loop":
                            // A Loop becomes a header holding the count and the number of
                            // flattened entries after it, followed by those entries. For example,
                            // a count of 4 around two Sequence elements gives [Loop(4,2), A, B]. A
                            // nested loop adds its own header, so the outer length counts that
                            // header too.
                            int loopCount = node.HasAttribute("count") ? (int)ResolveSymbol(node.GetAttribute("count"), parameters) : 1;
                            List<MemorySequence> subSequences = BuildSequence(node.ChildNodes, parameters);
                            sequences.Add(MemorySequence.LoopSequence(loopCount, subSequences.Count));
                            sequences.AddRange(subSequences);
                            break;

                        case "If":
                            // The condition is evaluated once at load time: a non-zero value
                            // inlines the children, while zero or a missing attribute drops them,
                            // leaving no branching for run time.
                            int condition = node.HasAttribute("condition") ? (int)ResolveSymbol(node.GetAttribute("condition"), parameters) : 0;
                            if (condition != 0)
                            {
                                List<MemorySequence> subSequences2 = BuildSequence(node.ChildNodes, parameters);
                                sequences.AddRange(subSequences2);
                            }
                            break;
                    }
                }
            }
            return sequences;
        }
    }
}
