// The accessor names this namespace; an empty namespace of a referenced library does not reach
// this assembly, so it is declared here too.
namespace Branoria.MtProxy.Registers
{
}
