namespace Branoria.sylatia
{
}
