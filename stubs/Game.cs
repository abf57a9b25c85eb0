// 替身：遊戲客戶端 system/Game.exe。不是遊戲，只在工作目錄的 game.log 加一行「已啟動」與所在位置。
// 建置時由 src/Launcher.csproj 以 mcs 編成 stubs/game/system/Game.exe。
using System;
using System.IO;
using System.Text;

static class Game
{
    static int Main(string[] args)
    {
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " Game.exe started in " + Environment.CurrentDirectory
            + " (exe " + AppDomain.CurrentDomain.BaseDirectory + ")" + Environment.NewLine;
        File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "game.log"), line, new UTF8Encoding(false));
        return 0;
    }
}
