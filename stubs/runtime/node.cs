// Stand-in de runtime\node.exe: en Windows IxroTo lleva Node.js dentro de su carpeta;
// aquí este programa se cambia a sí mismo (execvp) por el node de la máquina. El
// proceso sigue siendo el mismo que arrancó el lanzador y pasa a llamarse «node».
using System;
using System.Runtime.InteropServices;

static class Node
{
    [DllImport("libc", SetLastError = true)]
    static extern int execvp(string programa, string[] argv);

    static int Main(string[] args)
    {
        // Las rutas llegan con «\» de Windows: aquí se separan con «/».
        string[] argv = new string[args.Length + 2];
        argv[0] = "node";
        for (int i = 0; i < args.Length; i++) argv[i + 1] = args[i].Replace('\\', '/');
        execvp("node", argv);
        Console.Error.WriteLine("No se ha podido ejecutar node (errno " + Marshal.GetLastWin32Error() + ")");
        return 127;
    }
}
