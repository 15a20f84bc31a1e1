using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NuGet.Common;
using NuGet.Packaging;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

namespace ConexionBD
{
    /// <summary>
    /// Comprueba en el repositorio NuGet si hay una versión nueva del programa y, si el usuario acepta,
    /// la descarga, la descomprime en la carpeta temporal y lanza el actualizador.
    /// </summary>
    internal static class GestorActualizaciones
    {
        private static string repositorio = "";
        private static string carpetaUpdates = "";
        private static string idPaquete = "";

        public static void Configurar(string repositorioNuget, string carpetaDescargas, string id)
        {
            repositorio = repositorioNuget;
            carpetaUpdates = carpetaDescargas;
            idPaquete = id;
        }

        /// <summary>
        /// Devuelve false cuando el usuario ha elegido actualizar y el actualizador ya está en marcha;
        /// true en cualquier otro caso, para que el programa siga abriéndose.
        /// </summary>
        public static async Task<bool> MostrarYComprobarActualizacionEnLogin(IWin32Window owner, NuGetVersion versionActual)
        {
            if (string.IsNullOrWhiteSpace(repositorio)) return true;

            NuGetVersion versionNueva;
            FindPackageByIdResource recurso;
            var cache = new SourceCacheContext { NoCache = true };
            try
            {
                // Sin await hasta la pregunta, para que el MessageBox salga en el hilo de la interfaz que llama
                recurso = Repository.Factory.GetCoreV3(repositorio).GetResource<FindPackageByIdResource>();
                versionNueva = recurso.GetAllVersionsAsync(idPaquete, cache, NullLogger.Instance, CancellationToken.None)
                    .GetAwaiter().GetResult()
                    .Where(v => !v.IsPrerelease).DefaultIfEmpty().Max();
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "No se pudo comprobar si hay actualizaciones.\n\n" + ex.Message,
                                "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return true;
            }

            if (versionNueva == null || versionNueva <= versionActual) return true;

            if (MessageBox.Show(owner, $"Hay una nueva versión disponible ({versionNueva}). Versión actual: {versionActual}.\n\n¿Desea actualizar ahora?",
                                "Actualización disponible", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return true;

            try
            {
                Directory.CreateDirectory(carpetaUpdates);
                string rutaNupkg = Path.Combine(carpetaUpdates, $"{idPaquete}.{versionNueva.ToNormalizedString()}.nupkg");
                // Fuera del contexto de Windows Forms que el MessageBox deja en este hilo, bloqueado por quien espera
                await Task.Run(async () =>
                {
                    using (var archivo = File.Create(rutaNupkg))
                    {
                        if (!await recurso.CopyNupkgToStreamAsync(idPaquete, versionNueva, archivo, cache, NullLogger.Instance, CancellationToken.None))
                            throw new InvalidOperationException("El repositorio no entregó el paquete " + idPaquete + " " + versionNueva);
                    }
                }).ConfigureAwait(false);

                // Misma carpeta temporal que limpia Program al arrancar y de la que copia el actualizador
                string carpetaTemp = Path.Combine(Path.GetTempPath(), "RalveRen_Update");
                if (Directory.Exists(carpetaTemp)) Directory.Delete(carpetaTemp, true);
                using (var paquete = new PackageArchiveReader(rutaNupkg))
                {
                    foreach (string fichero in paquete.GetFiles().Where(f => PackageHelper.IsPackageFile(f, PackageSaveMode.Files)))
                    {
                        string destino = Path.Combine(carpetaTemp, fichero.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(destino));
                        paquete.ExtractFile(fichero, destino, NullLogger.Instance);
                    }
                }

                string nombreExe = Path.GetFileName(typeof(GestorActualizaciones).Assembly.Location);
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(carpetaTemp, nombreExe),
                    Arguments = $"\"{rutaNupkg}\" \"{Application.StartupPath}\" \"{nombreExe}\"",
                    UseShellExecute = false
                });
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "No se pudo descargar la actualización.\n\n" + ex.Message,
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return true;
            }
        }
    }
}
