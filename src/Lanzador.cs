using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Abre IxroTo.
///
/// Lo primero que hace es INSTALARSE en la carpeta del usuario
/// (%LOCALAPPDATA%\Programs\IxroTo): copia su carpeta y crea los accesos del
/// Escritorio y del menú Inicio. Así se puede descomprimir el .zip sin más,
/// igual que un programa normal, y una versión nueva es «copiar por encima».
/// Los datos no están en esa carpeta: van aparte (%USERPROFILE%\WillyCont) para
/// que una actualización no se los lleve. Si no se instala, IxroTo se abre
/// desde donde esté.
///
/// Arranca IxroTo (runtime\node.exe app\tools\arrancar.mjs), abre la ventana
/// y se queda en la bandeja mientras tanto: el motor hace de servidor para Claude,
/// que tiene que poder seguir usándose aunque cierres la ventana. Cerrar la ventana
/// NO cierra IxroTo: el motor sigue en la bandeja del reloj. «Abrir» vuelve a
/// mostrar la ventana y «Cerrar IxroTo» lo para de verdad.
///
/// Opciones (para scripts y diagnóstico):
///   --cerrar         para el servidor que ya esté en marcha y sale.
///   --instalar       instala o actualiza en la carpeta del usuario del ordenador (no reabre). Devuelve 4 si falla.
///   --no-instalar    abre este IxroTo sin instalarse (ni recordárselo).
///   --accesos        vuelve a preguntar por los accesos directos.
///   --sin-ventana    en vez de la ventana arranca solo el motor, imprime el
///                    puerto y sale.
///   --probar-ui      comprueba los componentes de la interfaz y sale (diagnóstico).
/// </summary>
static class Lanzador
{
    static readonly string Carpeta = Path.GetFullPath(
        AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
    private const string Titulo = "IxroTo";
    static string Datos;          // %IXROTO_DATOS% o %USERPROFILE%\WillyCont
    static bool SinVentana;
    static bool PrimeraVez;
    static bool Reiniciando;

    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDefaultDllDirectories(uint flags);

    [STAThread]
    static int Main(string[] args)
    {
        // Modo de búsqueda que evita que Windows y .NET carguen DLL de la carpeta
        // de trabajo: solo desde System32.
        try { SetDefaultDllDirectories(0x00000800); } catch { }

        bool cerrar = false, probarUi = false, instalar = false, noInstalar = false, accesos = false;
        foreach (string a in args)
        {
            string x = a.ToLowerInvariant();
            if (x == "--cerrar") cerrar = true;
            else if (x == "--sin-ventana") SinVentana = true;
            else if (x == "--accesos") accesos = true;            // volver a preguntar por los accesos
            else if (x == "--instalar") instalar = true;
            else if (x == "--no-instalar") noInstalar = true;
            else if (x == "--probar-ui") probarUi = true;
        }

        // --sin-ventana pasa a ser el modo CONSOLA, y eso tiene que decidirse antes
        // de crear ninguna ventana: la salida va en UTF-8 y sin búfer, porque quien
        // lanza el exe lee el puerto en esta salida.
        if (SinVentana)
        {
            try
            {
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput(),
                    new UTF8Encoding(false)) { AutoFlush = true });
            }
            catch { }
            try
            {
                Console.SetError(new StreamWriter(Console.OpenStandardError(),
                    new UTF8Encoding(false)) { AutoFlush = true });
            }
            catch { }
        }

        // The data folder is resolved before anything else reads Datos. The trailing backslash is
        // stripped so that path comparisons and the mutex hash stay stable.
        string datos = Environment.GetEnvironmentVariable("IXROTO_DATOS");
        Datos = Path.GetFullPath(string.IsNullOrEmpty(datos)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "WillyCont")
            : datos).TrimEnd('\\');

        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        try
        {
            if (probarUi) return ProbarUi();
            if (cerrar) return CerrarServidor(!SinVentana);

            string node = Path.Combine(Carpeta, @"runtime\node.exe");
            string script = Path.Combine(Carpeta, @"app\tools\arrancar.mjs");
            if (!File.Exists(node) || !File.Exists(script))
            {
                Error("Falta parte del programa.\n\nSi lo has abierto desde dentro del .zip, " +
                      "primero descomprímelo: clic derecho sobre el archivo .zip → «Extraer todo». " +
                      "Luego abre IxroTo desde la carpeta descomprimida.");
                return 2;
            }

            Directory.CreateDirectory(Datos);
            // The installed copy never asks to install itself, and only the installed copy cleans
            // up the .nuevo and .anterior folders left beside it.
            if (EsLaInstalada()) LimpiarRestos();
            else if (!noInstalar && !DentroDeLaInstalada())
            {
                // Instalacion returns -1 to go on opening from this folder. Any value ≥0 is an
                // exit code, because either the installed copy has been launched or the install
                // failed (4).
                int inst = Instalacion(instalar);
                if (inst >= 0) return inst;      // ≥0: fin del programa
            }

            // Un único IxroTo por datos: un mutex con nombre, entre procesos, deja pasar
            // a UNO de varios abridores a la vez y los demás solo abren la ventana del que
            // gana. Tiene que vivir hasta el final de la sesión, por eso se declara aquí y
            // se mantiene vivo.
            bool esUnico;
            // The mutex name is derived from the data folder, not the program folder, so two
            // copies of the program pointed at the same data share one lock; Huella lowercases
            // first, so paths differing only in case map to the same name.
            var unico = new Mutex(true, "Local\\IxroTo-" + Huella(Datos), out esUnico);

            // The loser does not start its own engine. It waits up to 30 seconds for the winner's
            // servidor.json to name a live node process that answers, and accepts any PID that
            // EsNuestro recognises because it has no child process of its own.
            if (!esUnico)
            {
                // Ya hay un IxroTo abierto con esos datos. No se crea otro: se vuelve
                // a enseñar la ventana del que gana y se sale.
                int arriba = EsperarServidor(null, 30);
                if (arriba <= 0)
                {
                    Error("IxroTo no responde. Ciérralo desde el icono de IxroTo junto al reloj " +
                          "(clic derecho → Cerrar IxroTo) y vuelve a abrirlo.");
                    return 1;
                }
                if (SinVentana) { Console.Out.WriteLine(arriba); Console.Out.Flush(); }
                else AbrirVentana(arriba);
                return 0;
            }

            // ¿Ya hay un IxroTo vivo de una sesión anterior? Lo usamos.
            int puerto = ServidorVivo();
            if (puerto <= 0) puerto = ArrancarServidor(node, script);
            if (puerto <= 0) return 1;

            if (SinVentana)
            {
                Console.Out.WriteLine(puerto);
                Console.Out.Flush();
                return 0;
            }
            AbrirVentana(puerto);
            OfrecerAccesos(accesos);    // IxroTo ya funciona: lo demás es un añadido
            Bandeja(node, script);      // se queda aquí mientras IxroTo sigue abierto
            // The mutex is never released or disposed explicitly, so without this the GC could
            // collect it during Bandeja's message loop and let a second launcher through.
            GC.KeepAlive(unico);        // el mutex solo termina con el proceso
            return 0;
        }
        catch (Exception ex)
        {
            Error("Ha pasado algo inesperado al abrir IxroTo:\n\n" + ex.Message);
            return 1;
        }
    }

    // ------------------------------------------------------------------
    // Instalación en la carpeta del usuario
    // ------------------------------------------------------------------

    /// <summary>Dónde se instala (<c>%LOCALAPPDATA%\Programs\IxroTo</c>, o
    /// <c>%IXROTO_PROGRAMAS%</c> si está puesta).</summary>
    static string Destino
    {
        get
        {
            string raiz = Environment.GetEnvironmentVariable("IXROTO_PROGRAMAS");
            if (!string.IsNullOrEmpty(raiz))
                return Path.GetFullPath(raiz).TrimEnd('\\');
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), @"Programs\IxroTo");
        }
    }

    static bool MismaRuta(string a, string b)
    {
        return string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Abierto desde donde está instalado: no hay nada que hacer.</summary>
    static bool EsLaInstalada() { return MismaRuta(Carpeta, Destino); }

    /// <summary>Abierto desde DENTRO de la carpeta de instalación: no se instala ni
    /// se pregunta.</summary>
    static bool DentroDeLaInstalada()
    {
        return Carpeta.StartsWith(Destino + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>La versión de una carpeta, o null si en ella no hay un IxroTo.</summary>
    static string VersionEn(string carpeta)
    {
        try
        {
            if (!File.Exists(Path.Combine(carpeta, "IxroTo.exe")) ||
                !File.Exists(Path.Combine(carpeta, @"runtime\node.exe")) ||
                !File.Exists(Path.Combine(carpeta, @"app\tools\arrancar.mjs")))
                return null;
            Match m = Regex.Match(File.ReadAllText(Path.Combine(carpeta, @"app\package.json")),
                "\"version\"\\s*:\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
        catch { return null; }
    }

    /// <summary>Compara versiones tipo 1.2.10 entre sí (-1, 0, 1).</summary>
    static int CompararVersiones(string a, string b)
    {
        // A missing version counts as "0". Each part uses only its leading digits, so "10-beta"
        // compares as 10 and a non-numeric part counts as 0. Example: 1.2.10 against 1.2.9 gives
        // 1, and 1.2 against 1.2.0 gives 0.
        string[] pa = (a ?? "0").Split('.'), pb = (b ?? "0").Split('.');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            int x = 0, y = 0;
            if (i < pa.Length) int.TryParse(Regex.Match(pa[i], @"^\d+").Value, out x);
            if (i < pb.Length) int.TryParse(Regex.Match(pb[i], @"^\d+").Value, out y);
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    /// <summary>Instala IxroTo en la carpeta del usuario y lo pone en el
    /// Escritorio y el menú Inicio. Devuelve el código con el que terminar, o -1
    /// para seguir abriendo IxroTo desde donde está.</summary>
    static int Instalacion(bool forzar)
    {
        string destino = Destino;
        string exe = Path.Combine(destino, "IxroTo.exe");
        string instalada = VersionEn(destino);
        string nueva = VersionEn(Carpeta);

        if (!forzar)
        {
            if (SinVentana) return -1;                       // los agentes no contestan a preguntas
            // An equal or newer installed version wins without asking, so reopening an older .zip
            // never downgrades. A null nueva compares as "0" and therefore also opens the
            // installed copy.
            if (instalada != null && CompararVersiones(nueva, instalada) <= 0)
                return AbrirInstalada(exe);                  // ya está: se abre la de siempre
            // The "portatil" mark remembers only the one folder where the user declined. Moving or
            // re-extracting the zip asks again.
            if (instalada == null && MismaRuta(Marca("portatil"), Carpeta))
                return -1;                                   // ya se le dijo que no

            string pregunta = instalada == null
                ? "¿Instalar IxroTo en este ordenador? (recomendado)\n\n" +
                  "Se copia a tu carpeta de programas y se pone en el Escritorio y en el menú Inicio. " +
                  "Después puedes borrar el .zip y esta carpeta.\n\n" +
                  "Tus datos se guardan aparte, en «" + Datos + "», y tus facturas en Documentos\\IxroTo.\n\n" +
                  "Sí: instalarlo.   No: abrirlo desde esta carpeta sin instalar."
                : "Tienes instalado IxroTo " + instalada + ". ¿Actualizarlo a la versión " + nueva + "?\n\n" +
                  "Se cierra IxroTo y se cambia solo el programa: tus datos y tu carpeta de facturas no se tocan.\n\n" +
                  "Sí: actualizar.   No: seguir con la versión " + instalada + ".";
            DialogResult r = MessageBox.Show(pregunta, Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes)
            {
                if (instalada != null) return AbrirInstalada(exe);     // hay instalada: se abre esa
                GuardarMarca("portatil", Carpeta);                    // sin instalación: sin seguir preguntando
                return -1;
            }
        }

        // This is sampled before copying, only to pick the wording of the progress text.
        bool eraInstalada = Directory.Exists(destino);
        // Antes de copiar se para lo que corre desde la carpeta de instalación; si algo
        // no cede, se pide cerrarlo y reintentar.
        string error = null;
        // The first pass gives node processes 3 seconds to stop on their own, and later retries
        // check again without waiting. In console mode there is no one to press Retry, so the
        // first failure exits with 4.
        for (int intento = 0; ; intento++)
        {
            error = PrepararCambio(destino, intento == 0);
            if (error == null) break;
            if (SinVentana) { Error(error); return 4; }
            if (MessageBox.Show(error, Titulo, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning)
                != DialogResult.Retry) return 4;
        }

        EnSegundoPlano((eraInstalada ? "Actualizando IxroTo…" : "Instalando IxroTo…") +
                       "\n(puede tardar un minuto)",
            delegate () { error = CopiarPrograma(destino); });
        if (error != null) { Error(error); return 4; }

        if (SinVentana)
        {
            // Salida para los scripts: dónde ha quedado la instalación.
            Console.Out.WriteLine(destino);
            Console.Out.Flush();
            return 0;
        }

        CrearAccesos(destino, true);
        // The "accesos" mark stops the next launch from asking again. Clearing "portatil" (empty
        // values are not saved) lets a later portable folder ask once more.
        GuardarMarca("accesos", "si");            // lo pidió al instalar: no preguntarlo otra vez
        GuardarMarca("portatil", "");
        return AbrirInstalada(exe);
    }

    /// <summary>Relanza IxroTo desde su carpeta de instalación y deja esta en
    /// paz. Con --no-instalar la instalada no vuelve a llamar a esto (no hay bucle).</summary>
    static int AbrirInstalada(string exe)
    {
        try
        {
            // --no-instalar stops the installed copy from reaching Instalacion again, which would
            // otherwise loop. The working directory is the install folder, so relative paths
            // resolve there.
            Process.Start(new ProcessStartInfo(exe, "--no-instalar")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)
            }
            );
            return 0;
        }
        catch (Exception e)
        {
            Error("No he podido abrir IxroTo desde «" + exe + "»:\n\n" + e.Message);
            return 1;
        }
    }

    /// <summary>Para lo que corre de la instalación y sigue abierto (el lanzador de
    /// la bandeja y, si estaba en marcha, el motor) antes de cambiar la carpeta. Si
    /// algo no cede —lo más habitual es Claude Desktop, que mantiene el motor
    /// abierto— lo dice para que se cierre y se reintente.</summary>
    static string PrepararCambio(string destino, bool primeraVez)
    {
        if (!Directory.Exists(destino)) return null;          // recién instalado: no hay nada vivo

        int puerto, pid;
        LeerServidorJson(out puerto, out pid);
        // The engine is asked to stop through the "parar" file, with a wait of up to 8 seconds. If
        // the engine does not answer, that step is skipped and only the process scan below
        // applies.
        if (Responde(puerto)) CerrarServidor(false);          // le pide al motor que pare y espera

        // Los otros lanzadores que corren desde la carpeta de instalación.
        foreach (Process p in ProcesosDe(destino, Titulo))
        {
            try { p.Kill(); p.WaitForExit(3000); } catch { }
        }

        List<Process> node = ProcesosDe(destino, "node");
        // Node processes running from the install folder are never killed here, only waited for,
        // because another client may be holding them open.
        if (node.Count == 0) return null;
        if (primeraVez)
        {
            Thread.Sleep(3000);                               // da tiempo a que paren solos
            if (ProcesosDe(destino, "node").Count == 0) return null;
        }

        return "Hay una parte de IxroTo en marcha que no se puede cerrar desde aquí " +
               "(normalmente es Claude Desktop, que lo usa).\n\nCierra Claude Desktop del todo " +
               "(también su icono junto al reloj) y pulsa «Reintentar».";
    }

    /// <summary>Los procesos con ese nombre cuyo ejecutable está en <paramref name="carpeta"/>
    /// (menos este mismo). Los que no dejan mirar su ruta se saltan.</summary>
    static List<Process> ProcesosDe(string carpeta, string nombre)
    {
        List<Process> lista = new List<Process>();
        int yo = Process.GetCurrentProcess().Id;
        foreach (Process p in Process.GetProcessesByName(nombre))
        {
            try
            {
                if (p.Id == yo) continue;                     // es este lanzador
                string ruta = p.MainModule.FileName;
                // The trailing backslash stops a sibling folder such as "IxroTo.nuevo" from
                // matching "IxroTo". MainModule throws for processes of another bitness or
                // another user, and the catch skips those.
                if (ruta.StartsWith(carpeta + "\\", StringComparison.OrdinalIgnoreCase)) lista.Add(p);
            }
            catch { }
        }
        return lista;
    }

    /// <summary>Copia el programa a la carpeta del usuario. Copia en una carpeta
    /// <c>.nuevo</c> y solo entonces cambia los nombres: un corte a media copia no
    /// deja una instalación a medias.</summary>
    static string CopiarPrograma(string destino)
    {
        // The order is: copy to .nuevo, move the current install to .anterior, then rename .nuevo
        // to the destination. Each step can fail without leaving the destination half written.
        string nuevo = destino + ".nuevo", viejo = destino + ".anterior";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            if (Directory.Exists(nuevo)) Directory.Delete(nuevo, true);
            CopiarCarpeta(Carpeta, nuevo);
        }
        catch (Exception e)
        {
            try { if (Directory.Exists(nuevo)) Directory.Delete(nuevo, true); } catch { }
            // The message text depends on the Windows display language, so both the Spanish and
            // English words are checked.
            if (e is IOException && Regex.IsMatch(e.Message, "espacio|space", RegexOptions.IgnoreCase))
                return "No hay espacio suficiente en el disco para instalar IxroTo " +
                       "(necesita unos 130 MB). Libera espacio y vuelve a intentarlo.";
            return "No he podido copiar IxroTo a «" + destino + "»:\n\n" + e.Message +
                   "\n\nSi tienes un antivirus, puede que lo esté bloqueando. También puedes usarlo " +
                   "sin instalar: ábrelo y contesta «No».";
        }

        // La versión que hubiera quedado de antes se tira; si aún está en uso, la
        // actual se aparta a otro nombre con la fecha en vez de fallar.
        try { if (Directory.Exists(viejo)) Directory.Delete(viejo, true); } catch { }
        bool eraInstalada = Directory.Exists(destino);
        // If .anterior could not be deleted because it is still in use, the current version goes
        // to a timestamped name instead, for example IxroTo.anterior-20240101120000.
        // LimpiarRestos removes these later because it matches the ".anterior" prefix.
        string antiguo = Directory.Exists(viejo)
            ? viejo + "-" + DateTime.Now.ToString("yyyyMMddHHmmss")
            : viejo;
        try
        {
            if (eraInstalada) Directory.Move(destino, antiguo);
        }
        catch (Exception e)
        {
            try { Directory.Delete(nuevo, true); } catch { }
            return "No he podido cambiar la versión instalada porque algún archivo suyo está en uso " +
                   "(" + e.Message + ").\n\nCierra Claude Desktop y cualquier ventana de la carpeta de " +
                   "IxroTo, y vuelve a abrir el IxroTo nuevo.";
        }
        try
        {
            Directory.Move(nuevo, destino);
        }
        catch (Exception e)
        {
            // This rolls back only when the old copy was moved aside and nothing has since taken
            // the destination name.
            try { if (eraInstalada && Directory.Exists(antiguo) && !Directory.Exists(destino)) Directory.Move(antiguo, destino); } catch { }
            return "No he podido terminar la instalación: " + e.Message;
        }
        try { if (eraInstalada && Directory.Exists(antiguo)) Directory.Delete(antiguo, true); }
        catch { }     // lo que quede se borra al abrir IxroTo, en LimpiarRestos
        return null;
    }

    /// <summary>Copia una carpeta, archivo a archivo, con sus subcarpetas.</summary>
    static void CopiarCarpeta(string origen, string destino)
    {
        Directory.CreateDirectory(destino);
        foreach (string archivo in Directory.GetFiles(origen))
        {
            string dest = Path.Combine(destino, Path.GetFileName(archivo));
            using (FileStream src = new FileStream(archivo, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                src.CopyTo(dst, 65536);
            // The original modification times are kept. A failure here is ignored because the
            // contents are already copied.
            try { File.SetLastWriteTimeUtc(dest, File.GetLastWriteTimeUtc(archivo)); } catch { }
        }
        foreach (string sub in Directory.GetDirectories(origen))
            CopiarCarpeta(sub, Path.Combine(destino, Path.GetFileName(sub)));
    }

    /// <summary>Carpetas de lo anterior que hayan quedado (las de instalar a medias).</summary>
    static void LimpiarRestos()
    {
        try
        {
            string padre = Path.GetDirectoryName(Carpeta), nombre = Path.GetFileName(Carpeta);
            foreach (string d in Directory.GetDirectories(padre, nombre + ".*"))
            {
                // The remainder after the base name is taken, so only exact ".nuevo" and names
                // starting with ".anterior" are deleted, and other "IxroTo.*" folders are left
                // alone.
                string resto = Path.GetFileName(d).Substring(nombre.Length);
                if (resto == ".nuevo" || resto.StartsWith(".anterior")) { try { Directory.Delete(d, true); } catch { } }
            }
        }
        catch { }
    }

    // ------------------------------------------------------------------
    // Servidor IxroTo
    // ------------------------------------------------------------------

    static string ServidorJson { get { return Path.Combine(Datos, "servidor.json"); } }
    static string Registro { get { return Path.Combine(Datos, "registro.txt"); } }

    static void LeerServidorJson(out int puerto, out int pid)
    {
        puerto = 0; pid = 0;
        try
        {
            string texto = File.ReadAllText(ServidorJson);
            Match m = Regex.Match(texto, "\"puerto\"\\s*:\\s*(\\d+)");
            if (m.Success) puerto = int.Parse(m.Groups[1].Value);
            m = Regex.Match(texto, "\"pid\"\\s*:\\s*(\\d+)");
            if (m.Success) pid = int.Parse(m.Groups[1].Value);
        }
        catch { }
    }

    /// <summary>El nonce del motor, que solo puede leer quien ya puede leer la
    /// carpeta de datos de la usuaria.</summary>
    static string NonceServidor()
    {
        try
        {
            // The pattern accepts only URL-safe characters, so a malformed nonce counts as no
            // nonce at all.
            Match m = Regex.Match(File.ReadAllText(ServidorJson), "\"nonce\"\\s*:\\s*\"([A-Za-z0-9_\\-]+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// This is a challenge-response check. A fresh random 16-byte challenge goes out, and the reply
    /// must be HMAC-SHA256(nonce, challenge) in lowercase hex. Only a process that can read
    /// servidor.json can answer, so some other program listening on the same port is not taken for
    /// the engine.
    /// </summary>
    static bool Responde(int puerto)
    {
        if (puerto <= 0) return false;
        try
        {
            string nonce = NonceServidor();
            byte[] b = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            string reto = Hex(b);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(
                "http://127.0.0.1:" + puerto + "/api/sistema/estado?reto=" + reto);
            // No proxy is used, so loopback requests never go out through a system proxy. The
            // 2-second limits keep the polling loops responsive.
            req.Proxy = null;
            req.Timeout = 2000;
            req.ReadWriteTimeout = 2000;
            req.KeepAlive = false;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                string cuerpo = sr.ReadToEnd();
                if (!Regex.IsMatch(cuerpo, "\"nombre\"\\s*:\\s*\"IxroTo\"")) return false;
                if (nonce == null) return true;       // aún no ha grabado el nonce: basta la identidad
                Match p = Regex.Match(cuerpo, "\"prueba\"\\s*:\\s*\"([0-9a-f]+)\"");
                if (!p.Success) return false;         // sí dice ser IxroTo pero no sabe probar el nonce
                using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(nonce)))
                    return string.Equals(Hex(h.ComputeHash(Encoding.UTF8.GetBytes(reto))),
                                         p.Groups[1].Value, StringComparison.Ordinal);
            }
        }
        catch { return false; }
    }

    static string Hex(byte[] b)
    {
        StringBuilder s = new StringBuilder(b.Length * 2);
        foreach (byte x in b) s.Append(x.ToString("x2"));
        return s.ToString();
    }

    static bool EsNuestro(int pid)
    {
        if (pid <= 0) return false;
        try
        {
            Process p = Process.GetProcessById(pid);
            // This only checks that the PID belongs to a live process named node*. A recycled PID
            // of an unrelated node process would pass, which is why Responde is also required.
            // Mono da la ruta entera como nombre de su propio hijo cuando este ha pasado a ser
            // node: se mira solo el nombre del archivo.
            return !p.HasExited && Path.GetFileName(p.ProcessName).ToLowerInvariant().StartsWith("node");
        }
        catch { return false; }
    }

    static int ServidorVivo()
    {
        int puerto, pid;
        LeerServidorJson(out puerto, out pid);
        if (!EsNuestro(pid) || !Responde(puerto)) return 0;
        return puerto;
    }

    /// <summary>Espera a que el servidor escriba servidor.json y responda. Devuelve el
    /// puerto, -1 si el proceso ha terminado o 0 si se acaba el tiempo.</summary>
    static int EsperarServidor(Hijo proc, int segundos)
    {
        // This polls every 250 ms. When proc is given, the PID in the JSON must be that child's
        // ID, so a stale servidor.json from an earlier engine is not accepted.
        DateTime limite = DateTime.Now.AddSeconds(segundos);
        while (DateTime.Now < limite)
        {
            if (proc != null && proc.Termino) return -1;      // ha muerto: hay un error
            int puerto, pid;
            LeerServidorJson(out puerto, out pid);
            if (puerto > 0 && (proc == null ? EsNuestro(pid) : pid == proc.Id) && Responde(puerto))
                return puerto;
            Thread.Sleep(250);
        }
        return 0;
    }

    static int ArrancarServidor(string node, string script)
    {
        // Si la carpeta de datos venía de la variable de entorno, se le pasa ya
        // resuelta al motor. También se marca el modo sin ventanas.
        string anterior = Environment.GetEnvironmentVariable("IXROTO_DATOS");
        // The variable is only overwritten when it was set, and then with the normalised absolute
        // path. When it is unset the engine picks its own default.
        if (!string.IsNullOrEmpty(anterior))
            Environment.SetEnvironmentVariable("IXROTO_DATOS", Datos);
        if (SinVentana) Environment.SetEnvironmentVariable("IXROTO_SIN_VENTANAS", "1");

        Hijo proc = null;
        int resultado = 0;
        string fallo = null;
        EnSegundoPlano("Abriendo IxroTo…", delegate ()
        {
            try
            {
                proc = Hijo.Lanzar(node, "--no-warnings \"" + script + "\"", Path.Combine(Carpeta, "app"));
                resultado = EsperarServidor(proc, 30);
            }
            catch (Exception e) { resultado = -2; fallo = e.Message; }
        });
        if (resultado > 0) return resultado;

        if (resultado == 0 && !SinVentana && proc != null && !proc.Termino &&
            MessageBox.Show("IxroTo está tardando más de lo normal en arrancar (más de 30 segundos).\n\n" +
                            "¿Esperamos un poco más?", Titulo,
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            EnSegundoPlano("Abriendo IxroTo…", delegate () { resultado = EsperarServidor(proc, 60); });
            if (resultado > 0) return resultado;
        }

        // -1 con código 0 o 3: el motor se ha cerrado él solo, puede que porque ya
        // había otro funcionando. Si aparece uno vivo, se usa ese.
        if (resultado == -1 && proc != null && (proc.Codigo == 3 || proc.Codigo == 0))
        {
            int vivo = EsperarServidor(null, 30);
            if (vivo > 0) return vivo;
        }

        // Only a start that timed out kills the child. A child that died, or one reused from
        // elsewhere, is left alone.
        if (resultado == 0) { try { if (proc != null) proc.Matar(); } catch { } }

        if (resultado == 0)
            Error("IxroTo tarda demasiado en arrancar (más de 30 segundos).\n\n" +
                  "Cierra otros programas, espera un momento y vuelve a abrirlo. " +
                  "Si sigue igual, reinicia el ordenador.");
        else if (resultado == -2)
            Error("Windows no ha dejado poner en marcha IxroTo:\n\n" + fallo +
                  "\n\nSi tienes un antivirus, añade la carpeta de IxroTo como excepción.");
        else
        {
            string motivo = MotivoDelRegistro();
            // An exit code outside 0..255 is read as the process having been blocked from outside,
            // such as by the system or an antivirus, rather than failing inside the script.
            if (motivo == null) motivo = proc != null && (proc.Codigo < 0 || proc.Codigo > 255)
                ? "Windows o el antivirus no han dejado arrancar una parte de IxroTo (runtime\\node.exe). " +
                  "Añade la carpeta de IxroTo como excepción en el antivirus y vuelve a abrirlo."
                : "Reinicia el ordenador y vuelve a abrirlo. Si sigue igual, manda a la academia el archivo del registro.";
            Error("IxroTo no ha podido arrancar.\n\n" + motivo + "\n\nRegistro: " + Registro);
        }
        return 0;
    }

    /// <summary>La última línea «MOTIVO:» del arranque más reciente en el registro, o null.</summary>
    static string MotivoDelRegistro()
    {
        try
        {
            string[] lineas;
            // The log is shared for read, write and delete because the engine may still have it
            // open.
            using (FileStream fs = new FileStream(Registro, FileMode.Open, FileAccess.Read,
                                                   FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                lineas = sr.ReadToEnd().Replace("\r", "").Split('\n');
            string motivo = null;
            for (int i = lineas.Length - 1; i >= 0; i--)
            {
                // The search runs backwards and stops at the latest start banner, so a MOTIVO line
                // from an older run is never reported.
                if (lineas[i].Contains("===== IxroTo arrancando")) break;   // empieza el de ahora
                int k = lineas[i].IndexOf("MOTIVO: ");
                // 8 is the length of "MOTIVO: ".
                if (k >= 0) { motivo = lineas[i].Substring(k + 8).Trim(); break; }
            }
            return string.IsNullOrEmpty(motivo) ? null : motivo;
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------
    // --cerrar (también lo usa el acceso directo «Cerrar IxroTo»)
    // ------------------------------------------------------------------
    static int CerrarServidor(bool avisar)
    {
        int puerto, pid;
        LeerServidorJson(out puerto, out pid);
        // Responde is the gate, so a servidor.json left by a dead engine reports "already closed"
        // without signalling anything.
        if (!Responde(puerto))
        {
            if (avisar) MessageBox.Show("IxroTo ya estaba cerrado.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        Process p = null;
        try { if (pid > 0) p = Process.GetProcessById(pid); } catch { p = null; }

        // Se le pide al motor que pare dejando el archivo «parar» en la carpeta de datos.
        try { File.WriteAllText(Path.Combine(Datos, "parar"), "parar"); } catch { }

        bool cerrado = false;
        if (p != null)
        {
            // If the process object can no longer be waited on, it counts as already gone.
            try { cerrado = p.WaitForExit(8000); } catch { cerrado = true; }
        }
        else
        {
            DateTime limite = DateTime.Now.AddSeconds(8);
            while (DateTime.Now < limite && Responde(puerto)) Thread.Sleep(300);
            cerrado = !Responde(puerto);
        }

        // Si tarda (o se quedó embobado) se cierra a la brava. Solo si de verdad es node:
        // el PID de servidor.json viene de un fichero escribible y no se fía a ciegas.
        if (!cerrado && p != null)
        {
            try
            {
                if (p.ProcessName.ToLowerInvariant().StartsWith("node"))
                {
                    p.Kill();
                    p.WaitForExit(3000);
                    cerrado = true;
                }
            }
            catch { }
        }
        // The stop file is always removed so that the next engine does not stop as soon as it
        // starts.
        try { File.Delete(Path.Combine(Datos, "parar")); } catch { }

        if (!cerrado)
        {
            Error("No he podido cerrar IxroTo. Reinicia el ordenador si sigue abierto.");
            return 1;
        }
        if (avisar) MessageBox.Show("IxroTo se ha cerrado.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    // ------------------------------------------------------------------
    // Ventana
    // ------------------------------------------------------------------
    static string Navegador(string exe, string[] extras)
    {
        // HKCU is checked before HKLM and the native view before WOW6432Node. The fixed install
        // paths are used only after the registry has given nothing.
        foreach (RegistryKey colmena in new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            foreach (string rama in new string[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe,
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\" + exe })
            {
                try
                {
                    using (RegistryKey k = colmena.OpenSubKey(rama))
                    {
                        if (k == null) continue;
                        string ruta = k.GetValue("") as string;
                        if (!string.IsNullOrEmpty(ruta))
                        {
                            ruta = ruta.Trim('"');
                            if (File.Exists(ruta)) return ruta;
                        }
                    }
                }
                catch { }
            }
        }
        foreach (string e in extras)
        {
            try
            {
                string ruta = Environment.ExpandEnvironmentVariables(e);
                if (File.Exists(ruta)) return ruta;
            }
            catch { }
        }
        return null;
    }

    static void AbrirVentana(int puerto)
    {
        string url = "http://127.0.0.1:" + puerto + "/";
        string navegador = Navegador("msedge.exe", new string[] {
            @"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe",
            @"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe" });
        if (navegador == null)
            navegador = Navegador("chrome.exe", new string[] {
                @"%ProgramFiles%\Google\Chrome\Application\chrome.exe",
                @"%ProgramFiles(x86)%\Google\Chrome\Application\chrome.exe",
                @"%LocalAppData%\Google\Chrome\Application\chrome.exe" });
        try
        {
            if (navegador != null)
            {
                // --app lo abre en su propia ventana, sin barra de pestañas, con un
                // perfil aparte dentro de la carpeta de datos.
                string perfil = Path.Combine(Datos, "ventana");
                ProcessStartInfo psi = new ProcessStartInfo(navegador,
                    "--app=" + url + " --user-data-dir=\"" + perfil +
                    "\" --no-first-run --no-default-browser-check --window-size=1360,900");
                psi.UseShellExecute = false;
                Process.Start(psi);
                return;
            }
        }
        catch { }
        // If no browser is found, or starting it failed, the URL is opened with the default
        // handler.
        try { Process.Start(url); }
        catch { Error("No encuentro ningún navegador. Abre esta dirección en tu navegador:\n\n" + url); }
    }

    // ------------------------------------------------------------------
    // Marcas de este instalador (lanzador.txt en la carpeta de datos)
    // ------------------------------------------------------------------

    static string ArchivoMarca { get { return Path.Combine(Datos, "lanzador.txt"); } }

    static Dictionary<string, string> LeerMarcas()
    {
        Dictionary<string, string> m = new Dictionary<string, string>();
        try
        {
            foreach (string linea in File.ReadAllLines(ArchivoMarca, Encoding.UTF8))
            {
                int i = linea.IndexOf('=');
                // Keys start before the first '=', so values may contain '='. Lines with no key
                // are ignored, and a later duplicate overwrites an earlier one.
                if (i > 0) m[linea.Substring(0, i).Trim()] = linea.Substring(i + 1).Trim();
            }
        }
        catch { }
        return m;
    }

    static string Marca(string clave)
    {
        string v;
        return LeerMarcas().TryGetValue(clave, out v) ? v : "";
    }

    static void GuardarMarca(string clave, string valor)
    {
        try
        {
            Dictionary<string, string> m = LeerMarcas();
            m[clave] = valor ?? "";
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in m)
                if (kv.Value.Length > 0) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
            File.WriteAllText(ArchivoMarca, sb.ToString(), new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>Si aún no se ha decidido (o con --accesos) pregunta si poner accesos
    /// directos, y la bandeja explica después que IxroTo sigue abierto. Si se dijo
    /// que sí, repara los que se hayan borrado.</summary>
    static void OfrecerAccesos(bool forzar)
    {
        string v = Marca("accesos");
        // An empty mark means the question has not been answered. "no" is remembered and never
        // asked again unless --accesos is given.
        if (v.Length == 0 || forzar)
        {
            DialogResult r = MessageBox.Show(
                "¿Quieres poner IxroTo en el Escritorio y en el menú Inicio para abrirlo con un clic?",
                Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            bool si = r == DialogResult.Yes;
            if (si) CrearAccesos(Carpeta, true);
            GuardarMarca("accesos", si ? "si" : "no");
            PrimeraVez = true;               // la bandeja explica que sigue abierto
            return;
        }
        if (v == "si") CrearAccesos(Carpeta, false);        // repara los que se hayan borrado
    }

    /// <summary>Los accesos apuntan al .exe de <paramref name="carpetaPrograma"/>.
    /// <paramref name="nuevos"/> crea los que no existan; sin él solo repara los que
    /// ya existen.</summary>
    static void CrearAccesos(string carpetaPrograma, bool nuevos)
    {
        string exe = Path.Combine(carpetaPrograma, "IxroTo.exe");
        string escritorio = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Titulo);
        string restablecer = Path.Combine(carpetaPrograma, "Restablecer contraseña.cmd");
        try
        {
            // Without nuevos the Start menu folder is not recreated, so deleting the whole folder
            // stops all repairs inside it.
            if (nuevos) Directory.CreateDirectory(menu);
            Acceso(Path.Combine(escritorio, "IxroTo.lnk"), exe, "", "Abrir IxroTo", exe, carpetaPrograma, nuevos);
            if (Directory.Exists(menu))
            {
                Acceso(Path.Combine(menu, "IxroTo.lnk"), exe, "", "Abrir IxroTo", exe, carpetaPrograma, nuevos);
                Acceso(Path.Combine(menu, "Cerrar IxroTo.lnk"), exe, "--cerrar",
                       "Cerrar IxroTo del todo", exe, carpetaPrograma, nuevos);
                if (File.Exists(restablecer))
                    Acceso(Path.Combine(menu, "Restablecer contraseña de IxroTo.lnk"), restablecer, "",
                           "Poner una contraseña nueva", exe, carpetaPrograma, nuevos);
            }
        }
        catch (Exception e) { if (nuevos) Error("No he podido crear los accesos directos: " + e.Message); }
    }

    /// <summary>Crea (o repara) un acceso .lnk con WScript.Shell por COM.</summary>
    static void Acceso(string lnk, string destino, string argumentos, string descripcion, string icono,
                       string carpeta, bool nuevo)
    {
        // In repair mode missing shortcuts are left missing and only existing ones are rewritten.
        if (!nuevo && !File.Exists(lnk)) return;
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        try
        {
            object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type tsc = sc.GetType();
            tsc.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { destino });
            tsc.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { argumentos });
            tsc.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { carpeta });
            tsc.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { descripcion });
            tsc.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { icono + ",0" });
            tsc.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            Marshal.FinalReleaseComObject(sc);
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    // ------------------------------------------------------------------
    // Pasa a la bandeja y se queda mientras IxroTo siga abierto.
    // ------------------------------------------------------------------
    static void Bandeja(string node, string script)
    {
        Icon icono = null;
        try { icono = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        NotifyIcon ni = new NotifyIcon();
        ni.Icon = icono ?? SystemIcons.Application;
        ni.Text = Titulo;

        ContextMenuStrip menu = new ContextMenuStrip();
        ToolStripMenuItem abrir = new ToolStripMenuItem("Abrir IxroTo");
        abrir.Font = new Font(abrir.Font, FontStyle.Bold);
        EventHandler alAbrir = delegate (object o, EventArgs ev) { AlAbrirDesdeBandeja(node, script, ni); };
        abrir.Click += alAbrir;
        ToolStripMenuItem carpeta = new ToolStripMenuItem("Abrir la carpeta de datos");
        carpeta.Click += delegate (object o, EventArgs ev)
        {
            try { Process.Start("explorer.exe", "\"" + Datos + "\""); } catch { }
        };
        ToolStripMenuItem cerrar = new ToolStripMenuItem("Cerrar IxroTo");
        cerrar.Click += delegate (object o, EventArgs ev) { AlCerrar(ni); };

        menu.Items.Add(abrir);
        menu.Items.Add(carpeta);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(cerrar);
        ni.ContextMenuStrip = menu;
        ni.DoubleClick += alAbrir;
        ni.Visible = true;

        // Consejo único, la primera vez: aunque no se vea ninguna ventana, el motor
        // sigue en marcha.
        if (PrimeraVez)
        {
            try
            {
                ni.ShowBalloonTip(8000, "IxroTo sigue abierto aquí",
                    "Aunque cierres la ventana, IxroTo sigue funcionando (para Claude y tu email). " +
                    "Para cerrarlo del todo: clic derecho en este icono → Cerrar IxroTo.",
                    ToolTipIcon.Info);
            }
            catch { }
        }

        // El vigía quita el icono y sale si el motor deja de responder dos veces seguidas.
        System.Windows.Forms.Timer vigia = new System.Windows.Forms.Timer();
        vigia.Interval = 10000;
        int fallos = 0;
        vigia.Tick += delegate (object o, EventArgs ev)
        {
            // The watchdog pauses while a restart from the tray is in progress, so a slow start
            // does not count as two failures and close the tray.
            if (Reiniciando) return;
            // A check runs every 10 seconds and two failures in a row are needed, so the tray
            // leaves 10–20 seconds after the engine stops.
            if (ServidorVivo() > 0) { fallos = 0; return; }
            if (++fallos >= 2) { vigia.Stop(); Salir(ni); }
        };
        vigia.Start();

        // A message loop without a form keeps the process alive until Salir calls
        // Application.Exit.
        Application.Run();
    }

    static void AlAbrirDesdeBandeja(string node, string script, NotifyIcon ni)
    {
        // Reiniciando also guards against re-entry. The MessageBox shown inside ArrancarServidor
        // pumps messages, so a second click could otherwise start a second engine.
        if (Reiniciando) return;
        int puerto = ServidorVivo();
        if (puerto <= 0)                                        // se cerró sin pedirlo
        {
            Reiniciando = true;
            try { puerto = ArrancarServidor(node, script); }
            finally { Reiniciando = false; }
            if (puerto <= 0) { Salir(ni); return; }
        }
        AbrirVentana(puerto);
    }

    static void AlCerrar(NotifyIcon ni)
    {
        DialogResult r = MessageBox.Show(
            "¿Cerrar IxroTo del todo?\n\nMientras esté cerrado, Claude no podrá usarlo ni se revisará tu email de facturas.",
            Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return;
        CerrarServidor(false);
        Salir(ni);
    }

    static void Salir(NotifyIcon ni)
    {
        try { ni.Visible = false; ni.Dispose(); } catch { }
        Application.Exit();
    }

    // ------------------------------------------------------------------
    // Espera con ventanita mientras el trabajo corre en otro hilo
    // ------------------------------------------------------------------
    static void EnSegundoPlano(string texto, ThreadStart trabajo)
    {
        // In console mode the work runs on the caller's thread and no window is created.
        if (SinVentana) { trabajo(); return; }

        bool terminado = false;
        Thread hilo = new Thread(delegate () { try { trabajo(); } finally { terminado = true; } });
        hilo.IsBackground = true;

        Form ventana = Aviso(texto);

        // El trabajo empieza cuando se muestra el aviso; un temporizador del hilo de
        // la ventana la cierra al terminar.
        System.Windows.Forms.Timer reloj = new System.Windows.Forms.Timer();
        reloj.Interval = 100;
        reloj.Tick += delegate
        {
            if (terminado) { reloj.Stop(); ventana.Close(); }
        };
        // The thread starts only once the dialog is shown. A fast job could otherwise finish
        // before the dialog exists, and Close would be lost.
        ventana.Shown += delegate
        {
            hilo.Start();
            reloj.Start();
        };
        ventana.ShowDialog();

        // Si la ventana se cerró antes de acabar (o sin llegar a arrancar el hilo),
        // se espera al trabajo igualmente.
        if (hilo.IsAlive || hilo.ThreadState == System.Threading.ThreadState.Unstarted)
        {
            if (hilo.ThreadState == System.Threading.ThreadState.Unstarted) hilo.Start();
            hilo.Join();
        }

        reloj.Dispose();
        ventana.Dispose();
    }

    /// <summary>Pantalla de aviso: recuadro oscuro sin marco, centrado y encima de
    /// todo, con el icono del programa y un texto.</summary>
    static Form Aviso(string texto)
    {
        Form f = new Form();
        f.FormBorderStyle = FormBorderStyle.None;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.ShowInTaskbar = true;                  // se avisa desde aquí, no hay bandeja antes de llegar
        f.Text = Titulo;                         // lo que se ve en la barra de tareas
        f.TopMost = true;
        f.BackColor = Color.FromArgb(32, 48, 70); // --oscuro
        f.Size = new Size(380, 120);             // fijo
        f.AutoScaleMode = AutoScaleMode.Dpi;
        try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        PictureBox logo = new PictureBox();
        try { logo.Image = Icon.ExtractAssociatedIcon(Application.ExecutablePath).ToBitmap(); } catch { }
        logo.SizeMode = PictureBoxSizeMode.Zoom;
        logo.SetBounds(24, 36, 48, 48);

        Label linea = new Label();
        linea.Text = texto;
        linea.ForeColor = Color.White;
        linea.Font = new Font("Segoe UI", 13, FontStyle.Bold);
        linea.AutoSize = false;
        linea.TextAlign = ContentAlignment.MiddleLeft;
        linea.SetBounds(88, 20, 280, 80);

        f.Controls.Add(logo);
        f.Controls.Add(linea);
        return f;
    }

    /// <summary>Comprueba que las piezas de la interfaz se dejan crear (aviso, menú
    /// e icono de bandeja) sin mostrarlas, y sale.</summary>
    static int ProbarUi()
    {
        using (Form f = Aviso("Prueba"))
        using (ContextMenuStrip m = new ContextMenuStrip())
        using (NotifyIcon ni = new NotifyIcon())
        {
            m.Items.Add(new ToolStripMenuItem("Prueba"));
            ni.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            // El formulario no se muestra, pero se pide su asa para que se cree de verdad.
            IntPtr asa = f.Handle;
            GC.KeepAlive(asa);
        }
        Console.Out.WriteLine("ui ok");
        Console.Out.Flush();
        return 0;
    }

    static void Error(string msg)
    {
        if (SinVentana) { try { Console.Error.WriteLine(msg); Console.Error.Flush(); } catch { } }
        else MessageBox.Show(msg, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Only the first 8 bytes of the SHA-256 are kept, giving 16 hex characters, for example
    /// "Local\IxroTo-" followed by 16 lowercase hex digits. This is short enough for a mutex name
    /// and avoids backslashes from the path.
    /// </summary>
    static string Huella(string s)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s.ToLowerInvariant()));
            StringBuilder sb = new StringBuilder();
            // Each byte becomes two hex digits, so the result is always exactly 16 characters
            // long.
            for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2"));
            return sb.ToString();
        }
    }

}
