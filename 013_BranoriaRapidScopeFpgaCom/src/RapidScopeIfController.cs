/*
 * Supplies a RapidScope interface controller whose packet loader uses the normal interrupt and
 * main-loop decoders. The parameter, free-run and main-loop setting overrides do nothing. Reset
 * and sampling-cycle changes are built as commands and queued through RegisterCommand.
 */
using Branoria.MtProxy.Api;
using Branoria.RapidScope.Plugin;

namespace Branoria.RapidScope.FpgaCom
{
    public class RapidScopeIfController : RapidScopeIfControllerBase
    {

        private readonly DataPacketLoader _dataPacketLoader;

        public RapidScopeIfController()
        {
            // One loader is built here, and GetDataPacketLoader returns this same instance on
            // every call.
            _dataPacketLoader = new DataPacketLoader(new NormalInterruptDataLoader(), new NormalMainLoopDataLoader());
        }

        public override DataPacketLoader GetDataPacketLoader()
        {
            return _dataPacketLoader;
        }

        public override void ReadParameter(Node sender, Node receivers, DataInterface i_f, uint address, ushort dataSizeByte)
        {
        }

        public override void StopFreeRun()
        {
        }

        public override void SetMainLoopMonitoringSetting(params uint[] args)
        {
        }

        public override void SetMainLoopReceivingState(params uint[] args)
        {
        }

        public override void WriteParameter(Node sender, DataInterface i_f, uint address, ulong data, ushort dataSizeByte)
        {
        }

        protected override void ResetInterfaces()
        {
            // Clears HbpEnable and HbpAddress before the reset command is queued.
            BuiltinApiHandlerForRapidScopeIf.HbpEnable = false;
            BuiltinApiHandlerForRapidScopeIf.HbpAddress = 0;

            var resetMatisseIfCommand = _resetMatisseDebugIFCommandDirector.Construct(32);
            RegisterCommand(ref resetMatisseIfCommand);
        }

        protected override void UpdateSamplingCycle(ushort clockDiv)
        {
            // The clock divider is passed as the second argument, between 32 and 0.
            var command = _setMatisseDivisionRatioCommandDirector.Construct(32, clockDiv, 0);
            RegisterCommand(ref command);
        }
    }
}
