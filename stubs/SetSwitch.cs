// Stand-in for the companion control program: sets one value under the server's registry key.
// Usage: mono SetSwitch.exe NAME VALUE   (for instance MiracastPower on)
using Microsoft.Win32;

static class SetSwitch
{
    static void Main(string[] args)
    {
        Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\BRIVERIA\\HyStream", args[0], args[1]);
    }
}
