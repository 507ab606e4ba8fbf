using System.Diagnostics;

/// <summary>
/// El motor como proceso hijo del lanzador. Se pone en marcha sin ventana de consola
/// ni shell, y sin quedarse con la salida del lanzador: quien lee el puerto en esa
/// salida tiene que ver su final en cuanto el lanzador sale, aunque el motor siga.
/// </summary>
class Hijo
{
    readonly Process proceso;

    Hijo(Process p) { proceso = p; }

    public static Hijo Lanzar(string programa, string argumentos, string carpeta)
    {
        ProcessStartInfo psi = new ProcessStartInfo(programa, argumentos);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WorkingDirectory = carpeta;
        // Las tres salidas van a tuberías propias: la entrada se cierra ya y lo que
        // escriba el motor se descarta mientras el lanzador siga vivo.
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        Process p = Process.Start(psi);
        p.StandardInput.Close();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return new Hijo(p);
    }

    public int Id { get { return proceso.Id; } }

    /// <summary>Ya ha terminado.</summary>
    public bool Termino { get { return proceso.HasExited; } }

    /// <summary>El código con el que terminó (solo cuando <see cref="Termino"/>).</summary>
    public int Codigo { get { return proceso.ExitCode; } }

    public void Matar() { proceso.Kill(); }
}
