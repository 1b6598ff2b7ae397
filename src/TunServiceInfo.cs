using System.IO;

namespace Tonnel.Core;

/// <summary>Где живёт служба TUN: копия программы и закрытая рабочая папка для конфигов.</summary>
public static class TunServiceInfo
{
    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tunnel", "Service");

    // доступ только у SYSTEM и администраторов (TunServiceSetup.Install)
    public static string WorkDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tunnel", "work");
}
