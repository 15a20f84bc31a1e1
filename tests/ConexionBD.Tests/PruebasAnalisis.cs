/*
 * Drives the analysis flow end to end through MainForm and UserControlProceso, reading private
 * fields by name with Entorno.Campo and calling private methods with Entorno.Llamar. Analizar is
 * the shared step: it starts a run and returns only once the run has finished. The first test
 * follows one run through every output: the JSON written to Entorno.CarpetaJson, the report shown
 * in the WebView2, the HTML saved through the save dialog, and the explorer command. The other
 * tests cover a database without licences, the licence source for older versions, and a portal
 * call that fails.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConexionBD.Tests
{
    public class PruebasAnalisis
    {
        /// <summary>Clicks Iniciar Análisis, then Analizar, and waits until the run gives the button back.</summary>
        private static async Task<UserControlProceso> Analizar(MainForm principal)
        {
            principal.btnEjecutarProceso.PerformClick();
            var proceso = Entorno.Campo<UserControlProceso>(principal, "controlProceso");
            var analizar = Entorno.Campo<Button>(proceso, "btnEmpezar");
            analizar.PerformClick();
            // The button must already be disabled right after the click, so the wait for it to be
            // enabled again marks the end of the run; callers read results only after that point.
            Assert.False(analizar.Enabled);
            await Entorno.Esperar(() => analizar.Enabled);
            return proceso;
        }

        [Fact]
        public void ConLicenciasGuardaElJsonMuestraElInformeDelPortalYLoGuarda()
        {
            // The old file is deleted first so the later wait can only pass on a file written by
            // this run's save.
            string rutaHtml = Path.Combine(Path.GetTempPath(), "informe.html");
            File.Delete(rutaHtml);
            // Emptying the explorer log means the final check can only match a command issued by
            // this test.
            File.WriteAllText(Entorno.RegistroExplorer, "");
            // The dialog handler below fills this, and it is checked only after Ejecutar returns.
            string nombreSugerido = null;
            Entorno.Ejecutar(async () =>
            {
                using var conexion = Entorno.Conectar("ahora_demo", "analista", "Analista123");
                using var principal = new MainForm(conexion);
                principal.Show();
                var proceso = await Analizar(principal);

                Assert.Equal("Informe Resultados", principal.btnEjecutarProceso.Text);
                string rutaJson = Entorno.Campo<string>(principal, "rutaUltimoJson");
                // The JSON must sit in CarpetaJson and be named ASH_ with an 8-digit date and a
                // 6-digit time, for example ASH_20250102_153045.json.
                Assert.Equal(Entorno.CarpetaJson, Path.GetDirectoryName(rutaJson));
                Assert.Matches(@"^ASH_\d{8}_\d{6}\.json$", Path.GetFileName(rutaJson));
                var filas = JArray.Parse(File.ReadAllText(rutaJson));
                // Each row has Detalles and Valor; the server version row must name the server
                // engine and the machine row must equal this machine's name.
                Assert.Contains(filas, f => (string)f["Detalles"] == "Versión del servidor" && ((string)f["Valor"]).Contains("MariaDB"));
                Assert.Contains(filas, f => (string)f["Detalles"] == "Nombre del Equipo" && (string)f["Valor"] == System.Environment.MachineName);

                var visor = Entorno.Campo<WebView2>(proceso, "visorHtml");
                // ExecuteScriptAsync returns the script result encoded as JSON, so deserializing
                // to string removes the quotes and escapes and leaves the raw HTML.
                string informe = JsonConvert.DeserializeObject<string>(await visor.CoreWebView2.ExecuteScriptAsync("document.documentElement.outerHTML"));
                // Every Detalles label from the JSON must appear in the rendered report, and the
                // demo licences appear as list items.
                Assert.All(filas, f => Assert.Contains((string)f["Detalles"], informe));
                Assert.Contains("<li>DEMO-0001</li>", informe);
                Assert.Contains("<li>DEMO-0002</li>", informe);

                var guardar = Entorno.Campo<Button>(proceso, "btnGuardar");
                Assert.True(guardar.Visible);
                guardar.PerformClick();
                // The saved file must be byte-for-byte the HTML taken from the viewer, not just
                // some file at that path.
                await Entorno.Esperar(() => File.Exists(rutaHtml) && File.ReadAllText(rutaHtml) == informe);

                Entorno.Campo<Button>(principal, "btnAbrirCarpeta").PerformClick();
                // "/select," followed by the JSON path makes explorer open the folder with this
                // run's JSON highlighted.
                await Entorno.Esperar(() => File.ReadAllText(Entorno.RegistroExplorer).Contains("explorer.exe /select," + rutaJson));
            }, ventana =>
            {
                // The save dialog is recognised by a combo box whose text ends in _ASH.html; any
                // other window returns without being touched.
                var nombre = ventana.Controls.OfType<ComboBox>().FirstOrDefault(c => c.Text.EndsWith("_ASH.html"));
                if (nombre == null) return;
                nombreSugerido = nombre.Text;
                // Replacing the suggested name with a full temp path sends the save to a location
                // the test can check.
                nombre.Text = rutaHtml;
                ventana.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
            });
            // The suggested name is the database name, an 8-digit date, a 4-digit time and the
            // suffix, for example ahora_demo_20250102_1530_ASH.html.
            Assert.Matches(@"^ahora_demo_\d{8}_\d{4}_ASH\.html$", nombreSugerido);
        }

        [Fact]
        public void SinAhoraLicenciasGuardaElJsonYNoEnviaNada()
        {
            var avisos = new System.Collections.Generic.List<string>();
            Entorno.Ejecutar(async () =>
            {
                using var conexion = Entorno.Conectar("sin_licencias", "prueba_sin", "Prueba123");
                using var principal = new MainForm(conexion);
                principal.Show();
                var proceso = await Analizar(principal);

                Assert.True(File.Exists(Entorno.Campo<string>(principal, "rutaUltimoJson")));
                // With no licences, no report viewer is created and the main button keeps its
                // start label, but the JSON is still written.
                Assert.Null(Entorno.Campo<WebView2>(proceso, "visorHtml"));
                Assert.Equal("Iniciar Análisis", principal.btnEjecutarProceso.Text);
            }, Entorno.Anotar(avisos, DialogResult.OK));
            // Exactly one notice must appear, and it is the one saying the database is not of the
            // expected type.
            Assert.StartsWith("La BBDD seleccionada no es una BBDD de CONTOSO ERP", Assert.Single(avisos));
        }

        [Fact]
        public void ConUnaVersionAnteriorALa5LasLicenciasSalenDeLaColumnaLicencia()
        {
            Entorno.Ejecutar(async () =>
            {
                using var conexion = Entorno.Conectar("ahora_v4", "prueba_v4", "Prueba123");
                string rutaJson = Path.Combine(Path.GetTempPath(), "ASH_v4.json");
                // A minimal report file is written so the call has rows to carry into the result's
                // Reports array.
                File.WriteAllText(rutaJson, "[{\"Detalles\": \"Tablas\"}]");
                var resultado = JObject.Parse(await (Task<string>)Entorno.Llamar(new UserControlProceso(conexion), "GenerarJsonLicenciasConReporteAsync", rutaJson));
                // Sorting makes the comparison independent of the order in which licences are read
                // from the licence column.
                Assert.Equal(new[] { "V4-A", "V4-B" }, resultado["Licenses"].Select(l => (string)l).OrderBy(l => l));
                Assert.Equal("Tablas", (string)resultado["Reports"][0]["Detalles"]);
            });
        }

        [Fact]
        public void UnErrorDelPortalTerminaEnUnaRespuestaVacia()
        {
            var avisos = new System.Collections.Generic.List<string>();
            Entorno.Ejecutar(async () =>
            {
                // A null connection is enough here, since only the portal call runs; sending text
                // that is not JSON makes the portal reject it.
                string respuesta = await (Task<string>)Entorno.Llamar(new UserControlProceso(null), "EnviarJsonAServidorRemotoAsync", "esto no es JSON");
                Assert.Equal("", respuesta);
            }, Entorno.Anotar(avisos, DialogResult.OK));
            // The failure surfaces as one notice containing the 400 status, while the method
            // itself returns an empty string instead of throwing.
            Assert.Contains("400", Assert.Single(avisos));
        }
    }
}
