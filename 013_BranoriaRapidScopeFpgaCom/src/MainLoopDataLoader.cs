namespace Branoria.RapidScope.FpgaCom
{
    /// <summary>
    /// Loads MainLoopData records from received bytes and sizes the packet carrying them; the V2
    /// loader below does the same for the V2 packet and record types.
    /// </summary>
    public interface IMainLoopDataLoader : IStructLoader<MainLoopData>
    {
        /// <summary>
        /// オンライン動作情報取得パケットのデータサイズを返す
        /// </summary>
        /// <param name="packet">パケット</param>
        /// <returns>データサイズ(byte)</returns>
        uint GetNumData(ref DataPacket packet);
    }

    public interface IMainLoopDataV2Loader : IStructLoader<MainLoopDataV2>
    {
        /// <summary>
        /// オンライン動作情報取得パケットのデータサイズを返す
        /// </summary>
        /// <param name="packet">パケット</param>
        /// <returns>データサイズ(byte)</returns>
        uint GetNumData(ref DataPacketV2 packet);
    }
}
