/*
 * Starts the Windows Forms app in one of two modes, picked by how many arguments it gets. With
 * exactly three arguments it runs as an updater with no UI of its own. It waits for other
 * instances of the named executable running from the destination folder to exit, copies everything
 * in the temp "RalveRen_Update" folder over that destination, and starts the executable again.
 * Otherwise it deletes any leftover temp folder and reads the NuGet repository from
 * appsettings.json. It then lets GestorActualizaciones decide, given the current version, whether
 * LoginForm opens.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.Loader;
using NuGet.Versioning;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.IO;
using Microsoft.Extensions.Configuration;

namespace ConexionBD
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // These DPI and rendering settings are in force for updater mode and for any update
            // prompt shown before login; the login path switches to SystemAware before opening
            // LoginForm.
            Application.SetHighDpiMode(HighDpiMode.DpiUnaware);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                Log("== INICIO DEL PROGRAMA ==");

                // ==========================================================
                // MODO UPDATER SIN UI
                // ==========================================================
                if (args.Length == 3)
                {
                    // Three arguments mean package path, destination folder and original
                    // executable name; any other count, including none, falls through to normal
                    // mode.
                    Log("→ MODO ACTUALIZADOR detectado con parámetros:");
                    Log("   archivoNupkg: " + args[0]);
                    Log("   destino:      " + args[1]);
                    Log("   exeOriginal:  " + args[2]);

                    EjecutarComoActualizador(args[0], args[1], args[2]);
                    return;
                }

                Log("→ MODO NORMAL (LoginForm)");

                // Limpiar carpeta temporal sobrante
                try
                {
                    // A failure to delete the leftover folder is only logged, so startup carries
                    // on.
                    string carpetaTemp = Path.Combine(Path.GetTempPath(), "RalveRen_Update");
                    if (Directory.Exists(carpetaTemp))
                    {
                        Log("Eliminando carpeta temporal sobrante: " + carpetaTemp);
                        Directory.Delete(carpetaTemp, true);
                        Log("Carpeta temporal eliminada.");
                    }
                }
                catch (Exception exTemp)
                {
                    Log("No se pudo eliminar la carpeta temporal: " + exTemp.Message);
                }

                // With optional set to false, a missing appsettings.json throws here, and the
                // outer catch shows the error without ever opening LoginForm.
                IConfigurationRoot configuracion = new ConfigurationBuilder()
                    .SetBasePath(Application.StartupPath)
                    .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                    .Build();

                // A missing key becomes an empty string rather than null before it reaches
                // GestorActualizaciones.
                string repositorio = configuracion["ConexionBD:RepositorioNuget"] ?? "";
                string carpetaUpdates = Path.Combine(Application.StartupPath, "Updates");

                GestorActualizaciones.Configurar(
                    repositorio,
                    carpetaUpdates,
                    "RalveRen"
                );

                NuGetVersion versionActualEnNuget = NuGetVersion.Parse(
                    Assembly.GetExecutingAssembly()
                        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                        ?.InformationalVersion
                        ?.Split('+')[0] ?? "0.0.0.0"
                );

                // Main blocks on the async check; a false result means the user chose to update,
                // so the app exits instead of logging in.
                bool continuarAlLogin = GestorActualizaciones
                    .MostrarYComprobarActualizacionEnLogin(null, versionActualEnNuget)
                    .GetAwaiter()
                    .GetResult();

                if (!continuarAlLogin)
                {
                    Log("→ El usuario eligió actualizar. No se lanza el LoginForm.");
                    return;
                }

                Application.SetHighDpiMode(HighDpiMode.SystemAware);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new LoginForm());
            }
            catch (Exception ex)
            {
                // Covers normal mode and argument logging; the updater path reports its own errors
                // in its own catch.
                Log("ERROR EN MAIN: " + ex);
                MessageBox.Show(ex.Message, "Error en Main", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ==========================================================
        // EJECUCIÓN SEPARADA DEL UPDATER (COMPLETO, NUNCA SE TOCA)
        // ==========================================================
        private static void EjecutarComoActualizador(string rutaNupkg, string destino, string exeOriginal)
        {
            try
            {
                Log("== ENTRANDO EN EjecutarComoActualizador ==");

                // -------------------------
                // Espera a cerrar el programa
                // -------------------------
                string nombreEXE = Path.GetFileNameWithoutExtension(exeOriginal);
                Log("Esperando a que termine el proceso: " + nombreEXE);

                // The updater's own process is excluded because it can carry the same executable
                // name.
                int miPID = Process.GetCurrentProcess().Id;

                while (true)
                {
                    // Only processes whose main module path starts with the destination count as
                    // still running; a process whose module cannot be read counts as gone.
                    bool aunVivo = Process.GetProcessesByName(nombreEXE)
                        .Any(p =>
                        {
                            try
                            {
                                return p.Id != miPID &&
                                       p.MainModule != null &&
                                       p.MainModule.FileName.StartsWith(destino, StringComparison.OrdinalIgnoreCase);
                            }
                            catch { return false; }
                        });

                    if (!aunVivo) break;

                    Log("→ Proceso aún activo, esperando...");
                    // Polls once a second with no time limit, so the updater waits for as long as
                    // a matching process stays alive.
                    Thread.Sleep(1000);
                }

                Log("Proceso terminado.");

                // -------------------------
                // Copiar archivos desde TEMP 
                // -------------------------
                string carpetaTemp = Path.Combine(Path.GetTempPath(), "RalveRen_Update");

                Log("Preparando carpeta temporal: " + carpetaTemp);

                // Without the temp folder nothing is copied and the app is not relaunched.
                if (!Directory.Exists(carpetaTemp))
                {
                    Log("ERROR: Carpeta temporal no encontrada.");
                    MessageBox.Show("No se encontró la carpeta temporal de actualización.");
                    return;
                }

                Log("→ Copiando TODOS los archivos y carpetas del paquete");

                // Relative paths are kept, so temp\lib\a.dll lands in destination\lib\a.dll; any
                // copy failure jumps to the catch and leaves the files copied so far in place.
                foreach (var archivo in Directory.GetFiles(carpetaTemp, "*.*", SearchOption.AllDirectories))
                {
                    string relativo = Path.GetRelativePath(carpetaTemp, archivo);
                    string destinoFull = Path.Combine(destino, relativo);

                    Directory.CreateDirectory(Path.GetDirectoryName(destinoFull)!);
                    if (File.Exists(destinoFull)) File.Delete(destinoFull);

                    File.Copy(archivo, destinoFull, true);
                    Log("   Copiado: " + relativo);
                }

                // -------------------------
                // Lanzar programa actualizado
                // -------------------------
                string exeDestino = Path.Combine(destino, exeOriginal);
                // Path.Combine returns exeOriginal unchanged when it is an absolute path, so a
                // full path argument works here as well as a bare file name.
                Log("→ Comprobando existencia del EXE destino: " + exeDestino);

                if (!File.Exists(exeDestino))
                {
                    Log("ERROR: No se encontró el ejecutable final.");
                    MessageBox.Show("No se encontró el ejecutable en el destino: " + exeDestino);
                    return;
                }

                Log("Ejecutando el nuevo EXE.");
                // The updated program starts as a separate process, and this updater process then
                // ends.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exeDestino,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log("ERROR en EjecutarComoActualizador: " + ex);
                MessageBox.Show("Error en el modo actualización:\n" + ex.Message);
            }
        }

        private static void Log(string texto)
        {
        }
    }
}
