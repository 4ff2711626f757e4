/*
 * Chooses which Variable subclass represents a debug-info entry, and provides thin wrappers that
 * construct register, global, address and dereference variables. CreateVariable resolves the base
 * type entry once and passes it, with the pc, frame, parent and offset, to the chosen constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Branoria.sylatia
{
    public class VariableCreater
    {
        /// <summary>
        /// The tests run in a fixed order and the first hit wins. A constant value on the variable
        /// or on its base type beats every other kind, so a constant pointer becomes a
        /// ConstantVariable. Next come the pointer, formal parameter, structure and array tags,
        /// then boolean encoding; anything else becomes a plain Variable. Top-level variables use
        /// the null parent and zero offset defaults.
        /// </summary>
        public static Variable CreateVariable(UInt32 pc, DebugInfoDIE varDie, string name, string expression, CallFrame frame, Variable parent = null, UInt32 offset = 0)
        {
            var varTypeDie = Variable.FindBaseTypeDie(varDie);

            Variable retVar = null;
            if (varDie.ConstValue.HasValue || varTypeDie.ConstValue.HasValue)
            {
                retVar = new ConstantVariable(pc, varDie, varTypeDie, name, expression, frame, parent, offset);
            }
            else if (varTypeDie.Tag == DIETag.pointer_type)
            {
                retVar = new PointerVariable(pc, varDie, varTypeDie, name, expression, frame, parent, offset);
            }
            else if (varTypeDie.Tag == DIETag.formal_parameter)
            {
                retVar = new ParameterVariable(pc, varDie, varTypeDie, name, expression, frame, parent, offset);
            }
            else if (varTypeDie.Tag == DIETag.structure_type)
            {
                retVar = new StructVariable(pc, varDie, varTypeDie, name, expression, frame, parent, offset);
            }
            else if (varTypeDie.Tag == DIETag.array_type)
            {
                retVar = new ArrayVariable(pc, varDie, varTypeDie, name, expression, frame, parent, offset);
            }
            else if (varTypeDie.Encoding == TypeEncoding.boolean)
            {
                retVar = new BoolVariable(pc, varDie, varTypeDie, name, expression, frame, parent, offset);
            }
            else
            {
                retVar = new Variable(pc, varDie, varTypeDie, name, expression, frame, parent, offset);
            }
            return retVar;
        }

        public static Variable CreateRegisterVariable(UInt32 pc, string name, string expression, CallFrame frame, RegisterVariable parent = null)
        {
            return new RegisterVariable(pc, name, expression, frame, parent);
        }

        public static Variable CreateGlobalVariable(UInt32 pc, string name, string expression, CallFrame frame, Variable parent, IEnumerable<DebugInfoDIE> globalVariables)
        {
            return new GlobalVariable(pc, name, expression, frame, parent, globalVariables);
        }

        public static Variable CreateAddressVariable(UInt32 pc, string name, string expression, CallFrame frame, Variable source)
        {
            return new AddressVariable(pc, name, expression, frame, source);
        }

        /// <summary>
        /// Takes a PointerVariable source, so only pointer variables can be dereferenced through
        /// this factory.
        /// </summary>
        public static Variable CreateDereferenceVariable(UInt32 pc, string name, string expression, CallFrame frame, PointerVariable source)
        {
            return new DereferenceVariable(pc, name, expression, frame, source);
        }
    }
}
