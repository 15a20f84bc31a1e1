/*
 * Tests the MainForm menu buttons with a null connection, resetting state by deleting
 * Entorno.CarpetaJson before the tests that depend on it. btnAbrirCarpeta opens the bare folder
 * when there is no JSON and otherwise selects the newest one. A missing banner image must produce
 * exactly one notice. btnProcesarResultados needs a JSON before it shows a WebView2, and btnCerrar
 * asks for confirmation before disposing the form.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ConexionBD.Tests
{
    public class PruebasMenu
    {
        [Fact]
        public void AbrirResultadosSinJsonDeEstaSesionSeleccionaElMasRecienteOAbreLaCarpeta()
        {
            if (Directory.Exists(Entorno.CarpetaJson)) Directory.Delete(Entorno.CarpetaJson, true);
            File.WriteAllText(Entorno.RegistroExplorer, "");
            Entorno.Ejecutar(async () =>
            {
                using var principal = new MainForm(null);
                principal.Show();
                Entorno.Campo<Button>(principal, "btnAbrirCarpeta").PerformClick();
                // With no JSON, explorer gets just the folder path, newline-terminated; the writes
                // that follow rely on the folder existing again after this click.
                await Entorno.Esperar(() => File.ReadAllText(Entorno.RegistroExplorer) == "explorer.exe " + Entorno.CarpetaJson + "\n");

                File.WriteAllText(Path.Combine(Entorno.CarpetaJson, "ASH_20250102_000000.json"), "[]");
                // The 2024 file is written last, yet the 2025 one must be selected, so the newest
                // file is chosen by the timestamp in its name, not by write time.
                File.WriteAllText(Path.Combine(Entorno.CarpetaJson, "ASH_20240101_000000.json"), "[]");
                Entorno.Campo<Button>(principal, "btnAbrirCarpeta").PerformClick();
                await Entorno.Esperar(() => File.ReadAllText(Entorno.RegistroExplorer).EndsWith(
                    "explorer.exe /select," + Path.Combine(Entorno.CarpetaJson, "ASH_20250102_000000.json") + "\n"));
            });
        }

        [Fact]
        public void SinUnaImagenDelBannerAvisaUnaSolaVez()
        {
            string logo = Path.Combine(Application.StartupPath, "Resources", "LogoAhora.png");
            // The banner image is hidden by renaming it, and the finally block restores it even if
            // the test fails.
            File.Move(logo, logo + ".bak");
            var avisos = new System.Collections.Generic.List<string>();
            try
            {
                Entorno.Ejecutar(async () =>
                {
                    using var principal = new MainForm(null);
                    principal.Show();
                    await Entorno.Esperar(() => avisos.Count > 0);
                    // After the first notice the test waits two more seconds so that a repeated
                    // notice would be caught by the Single check.
                    await Task.Delay(2000);
                }, Entorno.Anotar(avisos, DialogResult.OK));
            }
            finally { File.Move(logo + ".bak", logo); }
            Assert.Contains("LogoAhora.png", Assert.Single(avisos));
        }

        [Fact]
        public void AbrirAgenteNecesitaUnJsonYCerrarPreguntaAntes()
        {
            if (Directory.Exists(Entorno.CarpetaJson)) Directory.Delete(Entorno.CarpetaJson, true);
            var avisos = new System.Collections.Generic.List<string>();
            Entorno.Ejecutar(async () =>
            {
                // Not disposed with using, because btnCerrar is expected to dispose the form
                // itself.
                var principal = new MainForm(null);
                principal.Show();
                var contenido = Entorno.Campo<Panel>(principal, "panelContenido");
                Entorno.Campo<Button>(principal, "btnProcesarResultados").PerformClick();
                // Without any JSON the click adds no WebView2; it only raises the first notice
                // checked at the end.
                Assert.Empty(contenido.Controls.OfType<WebView2>());

                File.WriteAllText(Path.Combine(Entorno.CarpetaJson, "ASH_20250102_000000.json"), "[]");
                Entorno.Campo<Button>(principal, "btnProcesarResultados").PerformClick();
                // A non-null Source shows the viewer was given a page, and the loader image must
                // be hidden by then.
                await Entorno.Esperar(() => contenido.Controls.OfType<WebView2>().Any(n => n.Source != null));
                Assert.False(Entorno.Campo<PictureBox>(principal, "picLoader").Visible);

                Entorno.Campo<Button>(principal, "btnCerrar").PerformClick();
                Assert.True(principal.IsDisposed);
            }, Entorno.Anotar(avisos, DialogResult.Yes));
            // Exactly these two notices must appear, in this order.
            Assert.Equal(new[] { "No se ha generado aún ningún archivo JSON.", "¿Desea cerrar la aplicación?" }, avisos);
        }
    }
}
