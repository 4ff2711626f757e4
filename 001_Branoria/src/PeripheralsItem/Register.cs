/*
 * Describes one register: its offset within the peripheral, size, access text, write order, and
 * the fields added to it. AddField throws NullReferenceException for null instead of storing it.
 */
using System.Collections.Generic;

namespace Branoria.PeripheralsItem
{
    public class Register
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public int AddressOffset { get; set; }

        public int Size { get; set; }

        public string Access { get; set; }

        public WriteOrder WriteOrder { get; set; }

        /// <summary>
        /// Empty at construction; fields are kept in the order AddField receives them.
        /// </summary>
        public List<Field> fields = new List<Field>();

        public Register(string name, string description, int addressOffset, int size, string access, WriteOrder writeOrder)
        {

            Name          = name;
            Description   = description;
            AddressOffset = addressOffset;
            Size          = size;
            Access        = access;
            WriteOrder    = writeOrder;
        }

        public void AddField(Field field)
        {
            if (field == null)
            {
                throw new System.NullReferenceException();
            }
            fields.Add(field);
        }
    }
}
