/*
 * Win32 window-message codes for a key being pressed and released.
 */
namespace RaldeNo
{
    internal enum MessaegId
    {
        WM_KEYDOWN = 256,
        WM_KEYUP = 257
    }
}
