using Branoria.MtLoader.DebugAdapter;
using System.Collections.Generic;

namespace Branoria.MtLoader.Memory
{
    /// <summary>
    /// A device memory region with the command sequences used to initialise, write, read and finish
    /// it.
    /// </summary>
    class MemoryBlock
    {
        /// <summary> ブロックの基底アドレス </summary>
        public int Address { get; set; }
        int addressToWrite;

        /// <summary> 書き込みアドレス。初期設定では Address に等しい </summary>
        public int AddressToWrite
        {
            get
            {
                // Zero or a negative value means not set, so address 0 itself can't be chosen as a
                // separate write address.
                return addressToWrite <= 0 ? Address : addressToWrite;
            }
            set
            {
                addressToWrite = value;
            }
        }
        int addressToRead;

        /// <summary> 読み込みアドレス。初期設定では Address に等しい </summary>
        public int AddressToRead
        {
            get
            {
                return addressToRead <= 0 ? Address : addressToRead;
            }
            set
            {
                addressToRead = value;
            }
        }


        /// <summary>
        /// Read and Write clamp their transfer to this size, so a block without a size attribute
        /// limits transfers to 0xffff bytes.
        /// </summary>
        public int Size { get; set; } = 0xffff;

        /// <summary> 初期化手順 </summary>
        public List<MemorySequence> InitialSequence { get; set; }

        /// <summary> 書き込み手順 </summary>
        public List<MemorySequence> WriteSequence { get; set; }

        /// <summary> 読み込み手順 </summary>
        public List<MemorySequence> ReadSequence { get; set; }

        /// <summary> 終了手順 </summary>
        public List<MemorySequence> FinalSequence { get; set; }
    }
}
