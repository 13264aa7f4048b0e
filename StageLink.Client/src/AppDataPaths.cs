namespace StageLink.Client;

/// <summary>应用程序数据存储位置</summary>
internal static class AppDataPaths
{
    /// <summary>数据目录</summary>
    public static string DataDirectory { get; } = Common.Platform.AppDataPaths.GetDataDirectory("Client");
}
