namespace Branoria.RapidScope.Lsi
{
    /// <summary>
    /// The face of the checker window to a host that embeds it (the window hands itself over with
    /// ToControl). Nothing in the project hosts it, so it names no members.
    /// </summary>
    public interface ILsiForm
    {
    }
}
