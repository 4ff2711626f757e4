/*
 * Describes one named protocol parameter whose value is kept as a single string. That string is
 * read as a number through Value unless the Type is String. The class also carries display data:
 * order, label, numeric range and step, choices or a file filter, and a Category whose negative
 * values mark the parameter temporary.
 */
using Branoria.Shared;
using System;

namespace Branoria.MtLoader.Memory
{
    class MemoryParameter
    {

        public string Name { get; set; }

        public int Order { get; set; }

        public string Description { get; set; }

        public MemoryParameterType Type { get; set; }

        public bool IsHexNumber { get { return Type == MemoryParameterType.Hex;  } }

        public bool IsList { get { return Type == MemoryParameterType.List;  } }


        /// <summary>
        /// Sole storage behind both Value and StringValue, so setting either one replaces the
        /// other.
        /// </summary>
        string stringValue_;


        public double MinValue { get; set; }

        public double MaxValue { get; set; }

        public double StepValue { get; set; }

        public int Category { get; set; }

        public string[] Values { get; set; }


        public string FileFilter
        {
            get
            {
                // Shares storage with Values: the filter is its first element, so reading it needs
                // Values to be set.
                return Values[0];
            }
            private set
            {
                Values = new string[] { value };
            }
        }


        public double Value
        {
            get
            {
                // String-typed parameters always read as 0 here; every other type parses the
                // stored text.
                return Type == MemoryParameterType.String ? 0 : stringValue_.ToDouble();
            }
            set
            {
                stringValue_ = value.ToString();
            }
        }


        public string StringValue
        {
            get
            {
                return stringValue_;
            }
            set
            {
                stringValue_ = value;
            }
        }


        public bool IsTemporary
        {
            get
            {
                return Category < 0;
            }
            set
            {
                // Overwrites Category, so clearing the flag on an entry whose Category is 1 leaves
                // it at 0.
                Category = value ? -1 : 0;
            }
        }


        public MemoryParameter() { }
        /// <summary>
        /// Type is left at its default value here.
        /// </summary>
        public MemoryParameter(string name, double value, bool isTemporary = false)
        {
            Name = name;
            Value = value;
            IsTemporary = isTemporary;
        }


        public MemoryParameter(string name, string stringValue)
        {
            Name = name;
            StringValue = stringValue;
        }


        public MemoryParameter(string name, string path, string filter)
        {
            Name = name;
            StringValue = path;
            FileFilter = filter;
            Type = MemoryParameterType.Path;
        }


        public MemoryParameter(string name, string[] choices)
        {
            Name = name;
            Values = choices;
            Type = MemoryParameterType.List;
            Value = 0;
        }

        public override string ToString()
        {
            return Name + " : " + Value.ToString();
        }
    }
}
