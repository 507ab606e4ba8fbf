/*
 * Runs the built launcher dist/IxroTo.exe through mono as a separate process, as a person would.
 * Each test gets its own temporary root, and its datos folder reaches every child through the
 * entorno dictionary, which Lanzar copies into the child's environment. Ejecutar drains stdout and
 * stderr to the end before waiting for exit, so a launcher that leaves its output held by the
 * engine makes the test fail. Responde proves a port belongs to this engine by checking an HMAC
 * keyed with the nonce from servidor.json. A test that changes entorno or Datos must do so before
 * launching anything.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

/// <summary>
/// Las pruebas usan dist/IxroTo.exe bajo Mono como lo usa una persona: cada una con su
/// carpeta de datos temporal, y al final se cierra el motor que haya quedado.
/// </summary>
public sealed class LanzadorTests : IDisposable
{
    static readonly string Dist = BuscarDist();
    static readonly string Exe = Path.Combine(Dist, "IxroTo.exe");
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh root.
    /// </summary>
    readonly string raiz = Directory.CreateTempSubdirectory("ixroto-").FullName;
    readonly Dictionary<string, string> entorno = new Dictionary<string, string>();
    /// <summary>
    /// Not readonly: SinVariableLosDatosVanAWillyCont repoints it, and ServidorJson and
    /// CerrarParaElMotor read it afterwards.
    /// </summary>
    string Datos;

    public LanzadorTests()
    {
        Datos = Path.Combine(raiz, "datos");
        Directory.CreateDirectory(Datos);
        entorno["IXROTO_DATOS"] = Datos;
    }

    public void Dispose()
    {
        // Runs after every test, passed or failed, and asks whatever engine is running to stop;
        // the exit code is ignored, and errors while deleting the root are swallowed.
        Ejecutar(Exe, "--cerrar", "--sin-ventana");
        try { Directory.Delete(raiz, true); } catch { }
    }

    static string BuscarDist()
    {
        // Climbs from the test binaries' folder toward the filesystem root, where Parent becomes
        // null and the loop ends in the exception.
        for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "dist", "IxroTo.exe"))) return Path.Combine(d.FullName, "dist");
        throw new InvalidOperationException("No está dist/IxroTo.exe: hay que construir con ./build.sh");
    }

    Process Lanzar(string exe, params string[] opciones)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        psi.ArgumentList.Add(exe);
        foreach (string o in opciones) psi.ArgumentList.Add(o);
        // Set before entorno is applied, so a test could still override it.
        psi.Environment["MONO_IOMAP"] = "all";
        // Entries here replace inherited variables, which is how tests redirect HOME or drop
        // IXROTO_DATOS.
        foreach (KeyValuePair<string, string> kv in entorno) psi.Environment[kv.Key] = kv.Value;
        return Process.Start(psi);
    }

    /// <summary>Ejecuta y lee la salida hasta el final: si el motor se quedara con ella,
    /// la lectura no acabaría.</summary>
    (int codigo, string salida, string errores) Ejecutar(string exe, params string[] opciones)
    {
        using Process p = Lanzar(exe, opciones);
        // Both streams are read at the same time, so a child that fills one pipe cannot stall
        // while the other is being read.
        Task<string> salida = p.StandardOutput.ReadToEndAsync(), errores = p.StandardError.ReadToEndAsync();
        Assert.True(salida.Wait(60000) && errores.Wait(60000), "la salida del lanzador no se cierra");
        Assert.True(p.WaitForExit(60000));
        // Only stdout is trimmed, so callers can int.Parse a port printed with a trailing newline.
        return (p.ExitCode, salida.Result.Trim(), errores.Result);
    }

    JsonElement ServidorJson() => JsonDocument.Parse(File.ReadAllText(Path.Combine(Datos, "servidor.json"))).RootElement;

    /// <summary>El puerto responde con la prueba del nonce de servidor.json.</summary>
    bool Responde(int puerto)
    {
        // A new challenge on each call means an earlier answer cannot match.
        string reto = "reto" + Environment.TickCount64;
        try
        {
            using HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // Waiting with .Result wraps network failures, such as a refused connection after
            // --cerrar, in AggregateException; that becomes false, while JSON or nonce errors
            // still throw.
            string cuerpo = http.GetStringAsync("http://127.0.0.1:" + puerto + "/api/sistema/estado?reto=" + reto).Result;
            // The nonce is reread on each call, so it belongs to the engine now recorded in
            // servidor.json.
            byte[] clave = Encoding.UTF8.GetBytes(ServidorJson().GetProperty("nonce").GetString());
            string esperada = Convert.ToHexStringLower(HMACSHA256.HashData(clave, Encoding.UTF8.GetBytes(reto)));
            return JsonDocument.Parse(cuerpo).RootElement.GetProperty("prueba").GetString() == esperada;
        }
        catch (AggregateException) { return false; }
    }

    [Fact]
    public void SinVentanaImprimeElPuertoYReusaElMotor()
    {
        var (codigo, salida, _) = Ejecutar(Exe, "--sin-ventana");
        Assert.Equal(0, codigo);
        int puerto = int.Parse(salida);
        Assert.True(Responde(puerto));

        // Getting the same port back on the second run shows the running engine was reused and no
        // new one was started.
        var (codigo2, salida2, _) = Ejecutar(Exe, "--sin-ventana");
        Assert.Equal(0, codigo2);
        Assert.Equal(puerto, int.Parse(salida2));
    }

    [Fact]
    public void SinVariableLosDatosVanAWillyCont()
    {
        // Sin IXROTO_DATOS, lanzador y motor usan %USERPROFILE%\WillyCont (bajo Mono, $HOME).
        entorno.Remove("IXROTO_DATOS");
        // Pointing HOME at the root keeps $HOME/WillyCont inside the temporary folder, so Dispose
        // deletes it; Datos follows so that ServidorJson reads from there.
        entorno["HOME"] = raiz;
        Datos = Path.Combine(raiz, "WillyCont");

        var (codigo, salida, errores) = Ejecutar(Exe, "--sin-ventana");
        Assert.True(codigo == 0, errores);
        Assert.Equal(int.Parse(salida), ServidorJson().GetProperty("puerto").GetInt32());
    }

    [Fact]
    public void CerrarParaElMotor()
    {
        int puerto = int.Parse(Ejecutar(Exe, "--sin-ventana").salida);

        Assert.Equal(0, Ejecutar(Exe, "--cerrar", "--sin-ventana").codigo);
        Assert.False(Responde(puerto));
        // Stopping must leave no parar file behind in the data folder.
        Assert.False(File.Exists(Path.Combine(Datos, "parar")));
        // Ya cerrado, cerrar otra vez no es un error.
        Assert.Equal(0, Ejecutar(Exe, "--cerrar", "--sin-ventana").codigo);
    }

    [Fact]
    public void InstalaYActualizaEnLaCarpetaDelUsuario()
    {
        // Donde no se puede copiar (la carpeta de programas es un archivo) sale con 4.
        File.WriteAllText(Path.Combine(raiz, "programas"), "");
        // The install target sits under a path whose parent is a file, so the copy cannot create
        // it.
        entorno["IXROTO_PROGRAMAS"] = Path.Combine(raiz, "programas", "IxroTo");
        var fallido = Ejecutar(Exe, "--instalar", "--sin-ventana");
        Assert.Equal(4, fallido.codigo);
        Assert.Contains("No he podido copiar IxroTo", fallido.errores);

        File.Delete(Path.Combine(raiz, "programas"));
        string destino = entorno["IXROTO_PROGRAMAS"];
        var (codigo, salida, errores) = Ejecutar(Exe, "--instalar", "--sin-ventana");
        Assert.True(codigo == 0, errores);
        Assert.Equal(destino, salida);
        foreach (string parte in new[] { "IxroTo.exe", "runtime/node.exe", "app/package.json" })
            Assert.True(File.Exists(Path.Combine(destino, parte)), parte);
        var instalado = Ejecutar(Path.Combine(destino, "IxroTo.exe"), "--no-instalar", "--sin-ventana");
        Assert.True(Responde(int.Parse(instalado.salida)));

        // Actualizar con el motor de la instalada en marcha: se para, se cambia y no quedan restos.
        var (codigo2, salida2, errores2) = Ejecutar(Exe, "--instalar", "--sin-ventana");
        Assert.True(codigo2 == 0, errores2);
        Assert.Equal(destino, salida2);
        // Only IxroTo may be left beside the installation, with no temporary or old copies.
        Assert.Equal(new[] { "IxroTo" }, Directory.GetFileSystemEntries(Path.GetDirectoryName(destino)).Select(Path.GetFileName));
        instalado = Ejecutar(Path.Combine(destino, "IxroTo.exe"), "--no-instalar", "--sin-ventana");
        Assert.True(Responde(int.Parse(instalado.salida)));
    }

    [Fact]
    public void SinLasPartesDelProgramaLoDiceYSaleCon2()
    {
        string solo = Directory.CreateDirectory(Path.Combine(raiz, "solo")).FullName;
        File.Copy(Exe, Path.Combine(solo, "IxroTo.exe"));
        var (codigo, _, errores) = Ejecutar(Path.Combine(solo, "IxroTo.exe"), "--sin-ventana");
        Assert.Equal(2, codigo);
        Assert.Contains("Falta parte del programa", errores);
    }

    [Fact]
    public void MotorQueNoArrancaDaElMotivoDeEsteArranque()
    {
        // servidor.json es una carpeta: el motor no puede escribirlo y deja su MOTIVO.
        // El MOTIVO de un arranque anterior no cuenta.
        Directory.CreateDirectory(Path.Combine(Datos, "servidor.json"));
        // The last MOTIVO line is what gets checked, so this planted earlier run must be followed
        // by a new line written during this start.
        File.WriteAllText(Path.Combine(Datos, "registro.txt"), "===== IxroTo arrancando antes\nMOTIVO: motivo viejo\n");
        var (codigo, _, errores) = Ejecutar(Exe, "--sin-ventana");
        Assert.Equal(1, codigo);
        string motivo = File.ReadAllLines(Path.Combine(Datos, "registro.txt")).Last(l => l.StartsWith("MOTIVO: "));
        Assert.NotEqual("MOTIVO: motivo viejo", motivo);
        // Substring(8) removes the 8 characters of "MOTIVO: ", leaving only the reason, which must
        // also appear on stderr.
        Assert.Contains(motivo.Substring(8), errores);
        Assert.DoesNotContain("motivo viejo", errores);
    }

    [Fact]
    public void AbreLaVentanaYSaleDeLaBandejaCuandoSeCierraElMotor()
    {
        // El navegador es un script que apunta con qué se le llama, registrado como Edge
        // en el registro de Mono de una casa temporal.
        string llamadas = Path.Combine(raiz, "navegador.txt"), navegador = Path.Combine(raiz, "navegador.sh");
        // The fake browser only appends its arguments to llamadas, so the file existing means the
        // launcher has called it.
        File.WriteAllText(navegador, "#!/bin/sh\necho \"$@\" >> '" + llamadas + "'\n");
        File.SetUnixFileMode(navegador, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Mono keeps its registry under $HOME/.mono/registry, which is why HOME is pointed at casa
        // before the launch.
        string rama = Path.Combine(raiz, "casa", ".mono", "registry", "CurrentUser", "software", "microsoft",
                                   "windows", "currentversion", "app paths", "msedge.exe");
        Directory.CreateDirectory(rama);
        File.WriteAllText(Path.Combine(rama, "values.xml"),
            "<values><value name=\"\" type=\"string\">" + navegador + "</value></values>");
        File.WriteAllText(Path.Combine(Datos, "lanzador.txt"), "accesos=no\r\n");
        entorno["HOME"] = Path.Combine(raiz, "casa");

        using Process ventana = Lanzar(Exe, "--no-instalar");
        try
        {
            // Polls every 0.5 s for up to 120 rounds, i.e. 60 s.
            for (int i = 0; i < 120 && !File.Exists(llamadas); i++) Thread.Sleep(500);
            int puerto = ServidorJson().GetProperty("puerto").GetInt32();
            // The space after the URL shows that more arguments follow it.
            Assert.StartsWith("--app=http://127.0.0.1:" + puerto + "/ ", File.ReadAllText(llamadas));
            // El vigía mira cada 10 s: con el motor en marcha la bandeja sigue.
            Assert.False(ventana.WaitForExit(25000), "la bandeja se ha ido con el motor en marcha");

            Assert.Equal(0, Ejecutar(Exe, "--cerrar", "--sin-ventana").codigo);
            // Once the engine is closed, the tray process must exit within 30 s.
            Assert.True(ventana.WaitForExit(30000), "la bandeja sigue abierta con el motor cerrado");
        }
        finally { if (!ventana.HasExited) ventana.Kill(); }
    }

    [Fact]
    public void ProbarUiCreaLasPiezasDeLaInterfaz()
    {
        // Runs without --sin-ventana; the expected stdout is exactly "ui ok".
        var (codigo, salida, _) = Ejecutar(Exe, "--probar-ui");
        Assert.Equal(0, codigo);
        Assert.Equal("ui ok", salida);
    }
}
