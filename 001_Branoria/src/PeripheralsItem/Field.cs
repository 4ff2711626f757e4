/*
 * Models one bit field of a register and the named values it may take, as filled in from the
 * device XML. Field keeps its enumerated values in a public list that grows through
 * AddEnumeratedValue in the order of the calls.
 */
using System.Collections.Generic;

namespace Branoria.PeripheralsItem
{
    public class EnumeratedValue
    {
        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Kept as the raw text from the file and never parsed, so hexadecimal or other literal
        /// forms stay exactly as written.
        /// </summary>
        public string Value { get; set; }

        public bool IsDefault { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">enumeratedValueの名前</param>
        /// <param name="description">enumeratedValueの説明</param>
        /// <param name="value">enumeratedValueの値</param>
        /// <param name="isDefault">enumeratedValueの優先度</param>
        public EnumeratedValue(string name, string description, string value, bool isDefault)
        {

            Name           = name;
            Description    = description;
            Value          = value;
            IsDefault      = isDefault;
        }
    }

    public class Field
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string BitRange { get; set; }

        public int Size { get; set; }

        public string Access { get; set; }

        /// <summary>
        /// Starts empty for each Field, so a field without enumerated values has an empty list
        /// rather than null.
        /// </summary>
        public List<EnumeratedValue> enumeratedValues = new List<EnumeratedValue>();

        public Field(string name,
                     string description,
                     int bitRangeSize,
                     string bitRange,
                     string access)
        {

            Name        = name;
            Description = description;
            BitRange    = bitRange;
            // The width arrives already computed from the bit range, so Size and BitRange are not
            // checked against each other here.
            Size        = bitRangeSize;
            Access      = access;
        }

        /// <summary>
        /// EnumeratedValueをリストに登録
        /// </summary>
        /// <param name="enumeratedValue">enumeratedValue</param>
        public void AddEnumeratedValue(EnumeratedValue enumeratedValue)
        {
            // A null entry is dropped silently, unlike AddRegister, AddPeripheral and AddField,
            // which throw NullReferenceException.
            if (enumeratedValue == null)
            {
                return;
            }
            enumeratedValues.Add(enumeratedValue);
        }
    }
}
