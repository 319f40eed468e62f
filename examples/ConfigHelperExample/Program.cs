/*
 * Prints Config's values under the passphrase from the second argument, or an empty one when it is
 * missing. It then writes, reads and deletes keys in the INI file named by the first argument and
 * prints the file.
 */
using System;
using System.IO;
using ConfigHelper;

// Usage: ConfigHelperExample.exe <ini file> [passphrase]
class Program
{
    static void Main(string[] args)
    {
        Config.Register(args.Length > 1 ? args[1] : "");
        Console.WriteLine("SqlConnectStr:    " + Config.Get_SqlConnectStr());
        Console.WriteLine("MySqlConnectStr:  " + Config.Get_MySqlConnectStr());
        Console.WriteLine("AccessConnectStr: " + Config.Get_AccessConnectStr());
        Console.WriteLine("Title:            " + Config.Get_AppSettings("Title"));
        Console.WriteLine("CurrentPath:      " + Config.Get_CurrentPath());

        string ini = args[0];
        ReadWriteInI.Init(ini);
        // The fourth argument is the note stored after the value.
        ReadWriteInI.WriteString("Server", "Port", "8080", "listening port");
        ReadWriteInI.WriteString("Server", "Host", "127.0.0.1");
        ReadWriteInI.WriteString("Client", "Name", "第一台", "display name");
        Console.WriteLine("[Server] Port = " + ReadWriteInI.ReadString("Server", "Port"));
        Console.WriteLine("[Client] Name = " + ReadWriteInI.ReadString("Client", "Name"));
        // For a new file, this leaves only [Server] with its Port line in the printed text.
        ReadWriteInI.DeleteSection("Server", "Host");
        ReadWriteInI.DeleteRootSection("Client");
        Console.WriteLine("--- " + ini);
        Console.Write(File.ReadAllText(ini));
    }
}
