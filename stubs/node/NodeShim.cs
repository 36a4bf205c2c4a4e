// 替身：代替随包的 Node 运行时 runtime\node.exe。
// 把参数里的 '\' 换成 '/'，再用 libc 的 execvp 把本进程换成本机的 node（进程号不变，Kill 它就停了服务）。
using System;
using System.Runtime.InteropServices;

static class NodeShim
{
    [DllImport("libc", SetLastError = true)]
    static extern int execvp(string file, string[] argv);

    static int Main(string[] args)
    {
        string[] argv = new string[args.Length + 2]; // 末尾留 null
        argv[0] = "node";
        for (int i = 0; i < args.Length; i++) argv[i + 1] = args[i].Replace('\\', '/');
        execvp("node", argv);
        Console.Error.WriteLine("node.exe（替身）：启动本机 node 失败，errno=" + Marshal.GetLastWin32Error());
        return 1;
    }
}
