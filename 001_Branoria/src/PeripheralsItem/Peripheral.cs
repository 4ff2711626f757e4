/*
 * Holds the parsed peripherals: Peripherals is a flat list of Peripheral objects, each owning the
 * registers added to it in order. Both Add methods reject null with a NullReferenceException
 * instead of storing it.
 */
using System.Collections.Generic;

namespace Branoria.PeripheralsItem
{
    /// <summary>
    /// ペリフェラル
    /// </summary>
    public class Peripheral
    {
        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Held as int, so a hexadecimal base address with the top bit set, such as 0x80000000, is
        /// stored as a negative number.
        /// </summary>
        public int BaseAddress { get; set; }

        public int Offset { get; set; }

        public int Size { get; set; }

        public bool TextColorUpdate { get; set; }

        public List<Register> registers = new List<Register>();

        public Peripheral(string name, string description, int baseAddress, int offset, int size, bool textColorUpdate)
        {
            Name            = name;
            Description     = description;
            BaseAddress     = baseAddress;
            Offset          = offset;
            Size            = size;
            TextColorUpdate = textColorUpdate;
        }

        /// <summary>
        /// Leaves every property at its default, with an empty register list.
        /// </summary>
        public Peripheral()
        {

        }

        public void AddRegister(Register register)
        {
            if (register == null)
            {
                throw new System.NullReferenceException();
            }
            registers.Add(register);
        }
    }

    public class Peripherals
    {
        /// <summary>
        /// Order follows the AddPeripheral calls, and duplicates are kept.
        /// </summary>
        public List<Peripheral> peripherals = new List<Peripheral>();

        public void AddPeripheral(Peripheral peripheral)
        {
            if (peripheral == null)
            {
				throw new System.NullReferenceException();
            }
            peripherals.Add(peripheral);

        }
    }
}
