/*
 * Tests LoginForm by filling its four text boxes by control name and clicking btnConectar, then
 * checking which window remains and what last.cnf holds. A good password closes the login, opens
 * MainForm with an open SqlConnection and saves server, database and user with an empty fourth
 * line. Failed connections show the server's error and leave the file unchanged. A last.cnf that
 * cannot be written produces a notice without reporting the connection as failed.
 */
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ConexionBD.Tests
{
    public class PruebasInicioSesion
    {
        /// <summary>
        /// last.cnf lives next to the executable; each test deletes it, pre-fills it, or replaces
        /// it with a directory before running.
        /// </summary>
        private static readonly string rutaCnf = Path.Combine(Application.StartupPath, "last.cnf");

        /// <summary>
        /// The user is always analista; only the database and password vary between calls.
        /// </summary>
        private static void Conectar(LoginForm login, string baseDatos, string clave)
        {
            login.Controls["txtServidor"].Text = Entorno.Servidor;
            login.Controls["txtBaseDatos"].Text = baseDatos;
            login.Controls["txtUsuario"].Text = "analista";
            login.Controls["txtContrasena"].Text = clave;
            ((Button)login.Controls["btnConectar"]).PerformClick();
        }

        [Fact]
        public void ConLaClaveCorrectaAbreLaVentanaPrincipalYRecuerdaLaConexionSinLaClave()
        {
            // Deleting the file means any lines read at the end can only have been written by this
            // login.
            File.Delete(rutaCnf);
            bool abiertaConConexion = false;
            Entorno.Ejecutar(() =>
            {
                var login = new LoginForm();
                login.Show();
                Conectar(login, "ahora_demo", "Analista123");
                // The login form must already be disposed when the click returns, so the switch to
                // MainForm happens synchronously.
                Assert.True(login.IsDisposed);
                return Task.CompletedTask;
            }, ventana =>
            {
                if (ventana is MainForm principal)
                {
                    // The connection state is captured before closing MainForm, because closing it
                    // is what lets Ejecutar finish.
                    abiertaConConexion = Entorno.Campo<SqlConnection>(principal, "conexion").State == ConnectionState.Open;
                    principal.Close();
                }
            });
            Assert.True(abiertaConConexion);
            // Four lines are expected: server, database, user, and an empty string where the
            // password would otherwise be.
            Assert.Equal(new[] { Entorno.Servidor, "ahora_demo", "analista", "" }, File.ReadAllLines(rutaCnf));
        }

        [Fact]
        public void UnaConexionFallidaMuestraElErrorYNoTocaLaConfiguracion()
        {
            // The pre-filled three lines must show up in the text boxes and still be unchanged
            // after both failures.
            File.WriteAllLines(rutaCnf, new[] { "servidor-previo", "bd-previa", "usuario-previo" });
            var avisos = new System.Collections.Generic.List<string>();
            Entorno.Ejecutar(() =>
            {
                var login = new LoginForm();
                login.Show();
                Assert.Equal("servidor-previo", login.Controls["txtServidor"].Text);
                Assert.Equal("bd-previa", login.Controls["txtBaseDatos"].Text);
                Assert.Equal("usuario-previo", login.Controls["txtUsuario"].Text);
                // A wrong password and then a missing database give two notices, checked below in
                // this order.
                Conectar(login, "ahora_demo", "otra");
                Conectar(login, "no_existe", "Analista123");
                Assert.True(login.Visible);
                login.Close();
                return Task.CompletedTask;
            }, Entorno.Anotar(avisos, DialogResult.OK));
            Assert.Collection(avisos,
                aviso => Assert.Contains("Login failed for user 'analista'", aviso),
                aviso => Assert.Contains("Cannot open database \"no_existe\"", aviso));
            Assert.Equal(new[] { "servidor-previo", "bd-previa", "usuario-previo" }, File.ReadAllLines(rutaCnf));
        }

        [Fact]
        public void SiLaConfiguracionNoSePuedeGuardarNoDiceQueLaConexionFallo()
        {
            File.Delete(rutaCnf);
            // A directory at the file's path makes writing last.cnf fail while the connection
            // itself still succeeds.
            Directory.CreateDirectory(rutaCnf);
            var avisos = new System.Collections.Generic.List<string>();
            try
            {
                Entorno.Ejecutar(() =>
                {
                    var login = new LoginForm();
                    login.Show();
                    Conectar(login, "ahora_demo", "Analista123");
                    Assert.True(login.Visible);
                    login.Close();
                    return Task.CompletedTask;
                }, Entorno.Anotar(avisos, DialogResult.OK));
            }
            finally { Directory.Delete(rutaCnf); }
            // The only notice starts by saying the connection worked, and the login form stays
            // open instead of moving on.
            Assert.StartsWith("Se conectó a la base de datos", Assert.Single(avisos));
        }
    }
}
