/*
 * Models a possibly multi-dimensional array whose dimensions are the subrange_type children of its
 * type DIE. An instance stands for the trailing Dimension dimensions. The constructor builds the
 * type string from those dimensions and takes the count of the first one as NumChild.
 * CreateChildren either nests another ArrayVariable with one dimension fewer or, at the last
 * dimension, asks VariableCreater for element variables, placing each child at its index times a
 * stride from GetChildIndexCoef.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace Branoria.sylatia
{
    public class ArrayVariable : Variable
    {
        private uint Dimension;

        /// <summary>
        /// A dimension of 0 means a top-level array covering every dimension; a nested array passes
        /// how many trailing dimensions remain. For a [2][3] array, Type ends in "[2][3]" at the
        /// top level and in "[3]" for a row.
        /// </summary>
        public ArrayVariable(uint pc, DebugInfoDIE varDie, DebugInfoDIE typeDie, string name, string expression, CallFrame frame, Variable parent, uint memberOffset, uint dimension = 0) : base(pc, varDie, typeDie, name, expression, frame, parent, memberOffset)
        {
            StringBuilder typeBuilder = new StringBuilder(String.Format("{0} ", TypeDie.TypeName));
            uint totalDimension = (uint)GetDimensionDies(TypeDie).Count();
            if (dimension == 0) {
                Dimension = totalDimension;
            }
            else {
                Dimension =  dimension;
            }
            // Skipping the leading dimensions leaves only those this level still covers.
            int skipCount = (int)(totalDimension - Dimension);
            var dimensionDies = GetDimensionDies(typeDie).Skip(skipCount);

            foreach(DebugInfoDIE dimensionDie in dimensionDies) {
                typeBuilder.Append(String.Format("[{0}]", dimensionDie.Count));
            }
            Type = typeBuilder.ToString();
            
            // The child count is the size of the outermost remaining dimension.
            NumChild = Convert.ToInt32((dimensionDies.FirstOrDefault()).Count);
        }

        public override List<Variable> CreateChildren()
        {
            List<Variable> children = new List<Variable>();
            uint childDimension = Dimension - 1;
            // coef is the byte stride between consecutive children at this level.
            uint coef = GetChildIndexCoef(TypeDie, Dimension);

            for (uint i = 0; i <NumChild; i++) {
                Variable childVariable = null;
                if (childDimension > 0) {
                    // Offsets are relative to this array's address, because the base constructor
                    // adds them to Parent.Addr. For a [2][3] array of 2-byte elements, coef is
                    // 3*2=6 at the top level, so row 1 starts at offset 6; within a row coef is 2,
                    // so element 2 sits at offset 4.
                    uint childOffset = coef * i;
                    var childDie = TypeDie;
                    // The nested array reuses the same VarDie and type DIE; only the remaining
                    // dimension count and the offset change.
                    childVariable = new ArrayVariable(Pc, VarDie, childDie, String.Format("{0}.{1}", Name, i), i.ToString(), CallFrame, this, childOffset, childDimension);
                }
                else {
                    uint childOffset = coef * i;
                    // At the last dimension, each element is built from the array's element type
                    // DIE.
                    childVariable = VariableCreater.CreateVariable(Pc, TypeDie.TypeDIE, String.Format("{0}.{1}", Name, i), i.ToString(), CallFrame, this, childOffset);
                }
                children.Add(childVariable);
            }

            return children;
        }

        protected IEnumerable<DebugInfoDIE> GetDimensionDies(DebugInfoDIE arrayDie)
        {
            return from die in arrayDie.DIES where die.Tag == DIETag.subrange_type select die;
        }

        protected IEnumerable<uint> GetDimensionSizes(DebugInfoDIE arrayType)
        {
            return from dimension in GetDimensionDies(arrayType) select dimension.Count;
        }

        /// <summary>
        /// Multiplies the sizes of the last `dimension` dimensions, except that it returns 0 when
        /// dimension equals the list length. For sizes [2,3,4], dimension 2 gives 3*4=12 and
        /// dimension 3 gives 0.
        /// </summary>
        protected uint CalcDimensionOffset(IEnumerable<uint> dimensionList, uint dimension)
        {
            if (dimensionList.Count() == dimension) {
                return 0;
            }

            if (dimension == 1) {
                return dimensionList.ElementAt(dimensionList.Count() - 1);
            }
            else {
                return dimensionList.ElementAt(dimensionList.Count() - (int)dimension) * CalcDimensionOffset(dimensionList, dimension - 1);
            }
        }

        /// <summary>
        /// The stride is the element size times the sizes of every dimension after the current one.
        /// For sizes [2,3] with parentDimension 2, one size is skipped, leaving [3]. With
        /// parentDimension 1 the list is empty, and the stride is one element.
        /// </summary>
        protected uint GetChildIndexCoef(DebugInfoDIE arrayType, uint parentDimension)
        {
            uint memberSize = FindBaseTypeDie(arrayType.TypeDIE).Size;
            var allDimensionList = GetDimensionSizes(arrayType);
            var dimensionList = allDimensionList.Skip(allDimensionList.Count() - (int)parentDimension + 1);
            if (dimensionList.Count() == 0) {
                return memberSize;
            }
            else {
                return dimensionList.Aggregate((n,m) => n * m) * memberSize;
            }
        }

        /// <summary>
        /// Unlike the base version, this record has no value field.
        /// </summary>
        public override string GetInformation()
        {
            StringBuilder infoBuilder = new StringBuilder();
            infoBuilder.AppendFormat("name=\"{0}\",exp=\"{1}\",numchild=\"{2}\",type=\"{3}\",thread-id=\"{4}\"", Name, Expression, NumChild, Type, ThreadId);
            return infoBuilder.ToString();
        }
    }
}
