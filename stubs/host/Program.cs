// 替身（stand-in）：torrelor-remote 真正的远程控制主程序不在这份源码里，安装器只负责带上它、启动它、关掉它。
// 这个替身像真的主程序一样把设置和设备号放在自己旁边的 settings.ini 里（没有 deviceId 才新写一个），然后一直运行到被关掉。
using System;
using System.IO;
using System.Threading;

/// <summary>
/// Adds a missing deviceId to settings.ini, then blocks forever.
/// </summary>
internal static class Program
{
    static void Main()
    {
        string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.ini");
        if (!File.Exists(ini) || !File.ReadAllText(ini).Contains("deviceId="))
            File.AppendAllText(ini, "deviceId=" + Guid.NewGuid().ToString("N") + "\r\n");
        Thread.Sleep(Timeout.Infinite);
    }
}
