/*
 * Holds the proxy's single shared settings instance: the address allow list and listening port,
 * read from and written to the "MtProxy" section of an INI file.
 */
using System.Net;
using Branoria.RapidScope.Settings;

namespace Branoria.MtProxy.Settings
{
  public class MtProxySettings : SettingClass
  {
    private static MtProxySettings _singleInstance = new MtProxySettings();

    public static int DefaultPortNum = 22222;
    public static string SectionName = "MtProxy";

    public static MtProxySettings Instance
    {
      get { return _singleInstance; }
    }

    public AccessAllowList AccessAllowList { get; private set; }
    public int PortNum { get; set; }
    public bool NeedRestart { get; set; }

    private MtProxySettings()
    {
      AccessAllowList = new AccessAllowList();
      NeedRestart = false;
    }

    public bool IsAllowedAddress(string address)
    {
      // IPAddress.Parse throws FormatException when the text is not an address.
      return AccessAllowList.Contains(IPAddress.Parse(address));
    }

    public override void SaveSettings(string settingFilePath)
    {
      using (var setting = new IniFile(settingFilePath))
      {
        setting.SetValue( SectionName, "AccessAllowList", AccessAllowList.ToString() );
        setting.SetValue( SectionName, "Port", PortNum );
      }
    }

    public override void RestoreSettings(string settingFilePath, bool fullRestore = true)
    {
      // Loopback is added before the file's list, so it is allowed even when the file gives none,
      // and SaveSettings writes it back with the rest.
      AccessAllowList.Add("127.0.0.1");
      using (var setting = new IniFile(settingFilePath))
      {
        var access= setting.GetValueStringAcceptEmpty( SectionName, "AccessAllowList");
        AccessAllowList.Add(access);

        PortNum = setting.GetValueInt(SectionName, "Port", DefaultPortNum );
      }
    }
  }
}
