namespace Branoria.MtProxy.Client
{
    /// <summary>
    /// The channel the API accessors send their requests through and receive the responses from.
    /// </summary>
    public interface IDataCommunication
    {
        event SingleApiResponseReceivedEventHandler SingleApiResponseReceived;
        event SpecialApiResponseReceivedEventHandler SpecialApiResponseReceived;

        /// <summary>
        /// Sends one request: [ApiType, API id, API token, arguments...].
        /// </summary>
        void CallFunction(uint[] args);
    }
}
