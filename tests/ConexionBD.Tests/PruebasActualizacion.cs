/*
 * Tests the update path end to end against a local folder used as a NuGet feed. Publicar writes a
 * single package into that folder and points appsettings.json beside the program at it. Arrancar
 * runs Program.Main on the shared Windows Forms thread and answers the update question. The last
 * test calls Main directly with updater arguments. The tests share state on disk
 * (appsettings.json, the Updates folder and the temporary RalveRen_Update folder), so they depend
 * on the disabled test parallelization and on each test resetting what it needs. Finding the
 * restarted program through /proc ties the update test to Linux.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConexionBD.Tests
{
    public class PruebasActualizacion
    {
        /// <summary>
        /// Same folder name GestorActualizaciones extracts the downloaded package into, so this
        /// test can seed it as the updater would find it.
        /// </summary>
        private static readonly string carpetaTemp = Path.Combine(Path.GetTempPath(), "RalveRen_Update");
        private static readonly string carpetaUpdates = Path.Combine(Application.StartupPath, "Updates");
        private static readonly string rutaConfig = Path.Combine(Application.StartupPath, "appsettings.json");
        /// <summary>
        /// Any "+metadata" suffix is cut off, e.g. "1.2.0+abc" gives "1.2.0", so publishing this
        /// version counts as no update and the question text at 825 can be matched.
        /// </summary>
        private static readonly string versionActual = typeof(Program).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion.Split('+')[0];

        /// <summary>Runs Program.Main with these arguments off the test's thread, as its own start would.</summary>
        private static Task Main(params string[] args) =>
            Task.Run(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }));

        /// <summary>Points appsettings.json beside the program at the repository and publishes there one package.</summary>
        private static void Publicar(string version, Dictionary<string, byte[]> ficheros)
        {
            // The feed is wiped each time so it holds one package, making that package's version
            // the highest one the check finds.
            string feed = Path.Combine(Path.GetTempPath(), "feed");
            if (Directory.Exists(feed)) Directory.Delete(feed, true);
            Directory.CreateDirectory(feed);
            using (var zip = new ZipArchive(File.Create(Path.Combine(feed, $"RalveRen.{version}.nupkg")), ZipArchiveMode.Create))
            {
                // This adds entries to the caller's dictionary as well: a minimal nuspec with id
                // RalveRen and an empty content-types entry, which the test at 836 expects never
                // to reach the program folder.
                ficheros["RalveRen.nuspec"] = Encoding.UTF8.GetBytes($"<package><metadata><id>RalveRen</id><version>{version}</version><authors>pruebas</authors><description>RalveRen</description></metadata></package>");
                ficheros["[Content_Types].xml"] = new byte[0];
                foreach (var fichero in ficheros)
                {
                    using var destino = zip.CreateEntry(fichero.Key).Open();
                    destino.Write(fichero.Value, 0, fichero.Value.Length);
                }
            }
            var config = JObject.Parse(File.ReadAllText(rutaConfig));
            // The setting stays on disk after the test, so a test that publishes 99.0.0 must
            // publish the current version again before it ends (see 838).
            config["ConexionBD"]["RepositorioNuget"] = feed;
            File.WriteAllText(rutaConfig, config.ToString());
        }

        /// <summary>Starts the program and answers the update question; returns whether the sign-in window opened.</summary>
        private static bool Arrancar(DialogResult respuesta, List<string> avisos)
        {
            bool login = false;
            Entorno.Ejecutar(() => Main(), ventana =>
            {
                // The sign-in window is closed with BeginInvoke so Main can return. It is also
                // passed to Anotar, which ignores it because it has no msgbox_text field.
                if (ventana is LoginForm) { login = true; ventana.BeginInvoke((MethodInvoker)ventana.Close); }
                Entorno.Anotar(avisos, respuesta)(ventana);
            });
            return login;
        }

        [Fact]
        public void SinAppsettingsAvisaEnVezDeSalirSinMas()
        {
            File.Move(rutaConfig, rutaConfig + ".bak");
            var avisos = new List<string>();
            // The finally block puts the configuration back even if the assertion fails, so later
            // tests still find it.
            try { Assert.False(Arrancar(DialogResult.OK, avisos)); }
            finally { File.Move(rutaConfig + ".bak", rutaConfig); }
            Assert.Contains("appsettings.json", Assert.Single(avisos));
        }

        [Fact]
        public void SinVersionNuevaAbreElInicioDeSesionSinPreguntar()
        {
            // With the published version equal to the running one, no question is asked and the
            // sign-in window opens.
            Publicar(versionActual, new Dictionary<string, byte[]>());
            var avisos = new List<string>();
            Assert.True(Arrancar(DialogResult.Yes, avisos));
            Assert.Empty(avisos);
        }

        [Fact]
        public void ConVersionNuevaPreguntaYSiSeAceptaDescargaYLanzaElActualizador()
        {
            if (Directory.Exists(carpetaUpdates)) Directory.Delete(carpetaUpdates, true);
            string marca = Path.Combine(Application.StartupPath, "Resources", "actualizado.txt");
            File.Delete(marca);
            // The package carries every dll, exe and config beside the program, plus a marker
            // file, so the updater reinstalls a working copy and the marker shows that the copy
            // happened.
            var ficheros = Directory.GetFiles(Application.StartupPath, "*.*").Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config"))
                .ToDictionary(f => Path.GetFileName(f), File.ReadAllBytes);
            ficheros["Resources/actualizado.txt"] = Encoding.UTF8.GetBytes("99.0.0");
            Publicar("99.0.0", ficheros);

            var avisos = new List<string>();
            // Answering No lets the sign-in window open and downloads nothing, which is why the
            // Updates folder must not exist.
            Assert.True(Arrancar(DialogResult.No, avisos));
            Assert.False(Directory.Exists(carpetaUpdates));

            // Answering Yes launches the updater, and Main returns without the sign-in window, so
            // Arrancar gives false. Both runs asked once each, which makes two messages.
            Assert.False(Arrancar(DialogResult.Yes, avisos));
            Assert.Equal(2, avisos.Count);
            Assert.All(avisos, a => Assert.StartsWith($"Hay una nueva versión disponible (99.0.0). Versión actual: {versionActual}.", a));
            Assert.True(File.Exists(Path.Combine(carpetaUpdates, "RalveRen.99.0.0.nupkg")));

            // The updater copies the package's own files beside the program, then starts the program again: stop that one.
            Entorno.Ejecutar(async () =>
            {
                await Entorno.Esperar(() => File.Exists(marca));
                // A process's cmdline holds its arguments separated and ended by NUL bytes, so
                // this matches a process whose last argument ends in ConexionBD.exe. The wait
                // repeats until at least one such process has been killed.
                await Entorno.Esperar(() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(pid => pid.All(char.IsDigit))
                    .Where(pid => File.Exists($"/proc/{pid}/cmdline") && File.ReadAllText($"/proc/{pid}/cmdline").EndsWith("ConexionBD.exe\0"))
                    .Select(pid => { Process.GetProcessById(int.Parse(pid)).Kill(); return pid; }).ToList().Any());
            });
            Assert.False(File.Exists(Path.Combine(Application.StartupPath, "RalveRen.nuspec")));
            Assert.False(File.Exists(Path.Combine(Application.StartupPath, "[Content_Types].xml")));
            // Restores a feed with no newer version for the tests that follow.
            Publicar(versionActual, new Dictionary<string, byte[]>());
        }

        [Fact]
        public void ElActualizadorCopiaLaCarpetaTemporalYArrancaElEjecutableOAvisaDeLoQueFalta()
        {
            // The three arguments passed to Main below have the same shape as those
            // GestorActualizaciones gives the updater: package path, destination folder and
            // executable name.
            string destino = Path.Combine(Path.GetTempPath(), "instalado");
            string paquete = Path.Combine(carpetaUpdates, "RalveRen.99.0.0.nupkg");
            foreach (var carpeta in new[] { destino, carpetaTemp })
                if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true);
            Directory.CreateDirectory(Path.Combine(carpetaTemp, "Resources"));
            File.WriteAllText(Path.Combine(carpetaTemp, "Resources", "nuevo.txt"), "nuevo");
            // When run from the destination, the script creates "arrancado" beside itself, which
            // proves the updater started the named file from there.
            File.WriteAllText(Path.Combine(carpetaTemp, "arranque.sh"), "#!/bin/sh\ntouch \"$(dirname \"$0\")/arrancado\"\n");
            Process.Start("chmod", "+x " + Path.Combine(carpetaTemp, "arranque.sh")).WaitForExit();

            var avisos = new List<string>();
            Entorno.Ejecutar(async () =>
            {
                await Main(paquete, destino, "arranque.sh");
                Assert.Equal("nuevo", File.ReadAllText(Path.Combine(destino, "Resources", "nuevo.txt")));
                await Entorno.Esperar(() => File.Exists(Path.Combine(destino, "arrancado")));
                // A successful copy and start must show no message.
                Assert.Empty(avisos);

                // A missing executable and a missing temporary folder should each produce one
                // message. The order asserted at 865 follows the order of these calls.
                await Main(paquete, destino, "falta.exe");
                Directory.Delete(carpetaTemp, true);
                await Main(paquete, destino, "arranque.sh");
            }, Entorno.Anotar(avisos, DialogResult.OK));
            Assert.Equal(new[] { "No se encontró el ejecutable en el destino: " + Path.Combine(destino, "falta.exe"),
                                 "No se encontró la carpeta temporal de actualización." }, avisos);
        }
    }
}
