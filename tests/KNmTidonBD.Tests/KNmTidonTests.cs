using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmTidonBD;
using Xunit;
using Server = TidonServer.TidonServer;

// Mono's configuration is not safe for two ServiceHosts opening at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KNmTidonBD.Tests
{
    /// <summary>
    /// The stand-in server on a free port of this machine, started in the test process.
    /// </summary>
    public sealed class Servidor : IDisposable
    {
        public readonly int Puerto;
        public ServiceHost Host;

        public Servidor()
        {
            // Binding to port 0 makes the system choose a free port, and the listener is stopped
            // at once so that the server can take that port.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            // Host is not readonly because Reiniciar replaces it with a new host on the same port.
            Host = Server.Start(Puerto);
        }

        /// <summary>
        /// The server goes away and comes back on the same port: open channels are lost.
        /// </summary>
        public void Reiniciar()
        {
            // Abort drops the open sessions at once, so a client's existing channel is lost. The
            // new host starts with no signed-in sessions, although the static rows survive.
            Host.Abort();
            Host = Server.Start(Puerto);
        }

        public KNmTidon Conectar(string usuario)
        {
            KNmTidon tidon = new KNmTidon();
            tidon.Set_Appserver("localhost", Puerto.ToString());
            object datos;
            string error;
            // A refused login fails the test here, because every later call to the server would
            // fault with "Sesion no iniciada".
            Assert.Equal(0, tidon.ProgramLogin(new object[] { usuario }, out datos, out error));
            return tidon;
        }

        public void Dispose()
        {
            Host.Abort();
        }
    }

    public class KNmTidonTests : IDisposable
    {
        /// <summary>
        /// A server per test: Mono's listener can lose a connection that comes while an earlier
        /// session of the same host is closing, and the client then waits for ever.
        /// </summary>
        private readonly Servidor servidor = new Servidor();
        private readonly KNmTidon tidon;
        /// <summary>
        /// Stays null and is only passed by ref as OwnerData.
        /// </summary>
        private object owner;

        public KNmTidonTests()
        {
            // xUnit builds a new instance for each test, so each test gets its own server and a
            // session signed in as "ana".
            tidon = servidor.Conectar("ana");
        }

        /// <summary>
        /// Each test closes its session and stops its server.
        /// </summary>
        public void Dispose()
        {
            // The client goes first, so its session closes while the server is still up.
            tidon.Dispose();
            servidor.Dispose();
        }

        private static object[] DosFilas()
        {
            // New arrays on each call, so the tests compare rows by content, never by reference.
            return new object[] { new object[] { 1, "uno" }, new object[] { 2, "dos" } };
        }

        private void Aplicar(string proveedor)
        {
            int errores;
            Assert.Equal(DBNull.Value, tidon.AS_ApplyUpdates(proveedor, DosFilas(), 0, out errores, ref owner));
            Assert.Equal(0, errores);
        }

        [Fact]
        public void CreateObject_ByProgId_ConnectsAndSignsIn()
        {
            IKNmTidon cliente = (IKNmTidon)Microsoft.VisualBasic.Interaction.CreateObject("KNmTidonBD.KNmTidon");
            cliente.Set_Appserver("localhost", servidor.Puerto.ToString());
            object datos;
            string error;
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "ana", "clave" }, out datos, out error));
            Assert.Equal(new object[] { "ana" }, datos);
            ((IDisposable)cliente).Dispose();
        }

        [Fact]
        public void ProgramLogin_Refused_ReturnsOneAndError()
        {
            object datos;
            string error;
            // An empty user is refused with a return of 1 and a message, not with a fault, so no
            // exception is thrown.
            Assert.Equal(1, tidon.ProgramLogin(new object[] { "" }, out datos, out error));
            Assert.Equal("Falta el codigo de usuario", error);
        }

        [Fact]
        public void InputThatIsNoArray_EndsInCOMException()
        {
            object datos;
            string error;
            // Each of these calls takes a string where an object[] is expected.
            Assert.Throws<COMException>(() => tidon.ProgramLogin("ana", out datos, out error));
            Assert.Throws<COMException>(() => tidon.EjecutarSQL("select 1", out datos, out error));
            Assert.Throws<COMException>(() => tidon.GenerarRMT("x"));
            Assert.Throws<COMException>(() => tidon.AsignaEmpresa("01"));
            Assert.Throws<COMException>(() => tidon.BuscarPathProgramaArreglo("P1", "", "", "", out datos));
        }

        [Fact]
        public void ApplyUpdates_ThenGetRecords_ReturnsTheRows()
        {
            Aplicar("leer");
            int filas;
            object parametros = new object[] { 1, 2 };
            Assert.Equal(DosFilas(), tidon.AS_GetRecords("leer", -1, out filas, 0, "select", ref parametros, ref owner));
            Assert.Equal(2, filas);
            Assert.Equal("", parametros);
            // Count 1 gives Take(1), so only the first row comes back.
            Assert.Equal(new object[] { DosFilas()[0] }, tidon.AS_GetRecords("leer", 1, out filas, 0, "select", ref parametros, ref owner));
            Assert.Equal(1, filas);
        }

        [Fact]
        public void GetRecords_DBNullOrSingleParamsAndNullCommandText_ReturnsTheRows()
        {
            Aplicar("parametros");
            int filas;
            object parametros = DBNull.Value;
            Assert.Equal(DosFilas(), tidon.AS_GetRecords("parametros", -1, out filas, 0, null, ref parametros, ref owner));
            Assert.Equal("", parametros);
            // A single value as Params is accepted as well as an array or DBNull.
            parametros = 7;
            Assert.Equal(DosFilas(), tidon.AS_GetRecords("parametros", -1, out filas, 0, "select", ref parametros, ref owner));
            Assert.Equal("", parametros);
        }

        [Fact]
        public void ProviderNamesParamsAndRowRequest_AnswerFromTheStoredRows()
        {
            Aplicar("proveedor");
            // Only providers that hold rows are listed, and other tests' providers may appear too,
            // hence Contains.
            Assert.Contains("proveedor", (object[])tidon.AS_GetProviderNames());
            Assert.Equal(2, tidon.AS_GetParams("proveedor", ref owner));
            // Rows are matched on their first field, so {2} finds {2, "dos"}.
            Assert.Equal(DosFilas()[1], tidon.AS_RowRequest("proveedor", new object[] { 2 }, 0, ref owner));
        }

        [Fact]
        public void DataRequest_SendsDataAndDBNullAsEmpty()
        {
            Assert.Equal(new object[] { "a", 2 }, tidon.AS_DataRequest("datos", new object[] { "a", 2 }));
            Assert.Equal(new object[] { "" }, tidon.AS_DataRequest("datos", DBNull.Value));
            // A plain string fails in the client as InvalidCastException, not as COMException.
            Assert.Throws<InvalidCastException>(() => tidon.AS_DataRequest("datos", "a"));
        }

        [Fact]
        public void Execute_ReturnsParamsOrTheServerError()
        {
            object parametros = null;
            tidon.AS_Execute("ejecutar", "update", ref parametros, ref owner);
            Assert.Equal("update", parametros);
            // The FaultException text from the server becomes the COMException message unchanged.
            COMException ex = Assert.Throws<COMException>(() => tidon.AS_Execute("ejecutar", "", ref parametros, ref owner));
            Assert.Equal("El texto del comando esta vacio", ex.Message);
        }

        [Fact]
        public void Generic_SendsDataAndDBNullAsEmpty()
        {
            object datos;
            Assert.Equal(2, tidon.Generic(new object[] { "a", 2 }, out datos));
            Assert.Equal(new object[] { "a", 2 }, datos);
            Assert.Equal(1, tidon.Generic(DBNull.Value, out datos));
            Assert.Equal(new object[] { "" }, datos);
            Assert.Throws<InvalidCastException>(() => tidon.Generic("a", out datos));
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsTheServerDate()
        {
            // Client and server read the same clock, and the one-minute margin covers the call's
            // delay.
            Assert.InRange(tidon.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasAndAsignaEmpresa_ReachTheServer()
        {
            tidon.ActualizarSalidas("PRG01");
            tidon.AsignaEmpresa(new object[] { "01", "Empresa" });
            // Salidas and Empresas are static and are only appended to, so the tests check with
            // Contains.
            Assert.Contains("PRG01", Server.Salidas);
            Assert.Contains(new object[] { "01", "Empresa" }, Server.Empresas);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_ReturnsThePaths()
        {
            object datos;
            tidon.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, "par", "A", "ana", out datos);
            Assert.Equal(new object[] { "P1", "P2", "par", "A", "ana" }, datos);
        }

        [Fact]
        public void GenerarRMT_ReturnsTheServerResult()
        {
            Assert.Equal(2, tidon.GenerarRMT(new object[] { "a", "b" }));
        }

        [Fact]
        public void EjecutarSQL_ReturnsRowsOrTheError()
        {
            object datos;
            string error;
            Assert.Equal(0, tidon.EjecutarSQL(new object[] { "select 1", 2 }, out datos, out error));
            Assert.Equal(new object[] { "select 1", 2 }, datos);
            // An empty statement gives a return of 1 with a message rather than a fault.
            Assert.Equal(1, tidon.EjecutarSQL(new object[] { "" }, out datos, out error));
            Assert.Equal("La sentencia SQL esta vacia", error);
        }

        [Fact]
        public void CallBeforeSignIn_EndsInCOMExceptionWithTheServerText()
        {
            // This client has an address but no login, so its session on the server has no user
            // and SignedIn faults.
            using (KNmTidon nuevo = new KNmTidon())
            {
                nuevo.Set_Appserver("localhost", servidor.Puerto.ToString());
                COMException ex = Assert.Throws<COMException>(() => nuevo.BuscarFechaServidor());
                Assert.Equal("Sesion no iniciada: ejecute ProgramLogin", ex.Message);
            }
        }

        [Fact]
        public void CallAfterDispose_EndsInCOMException()
        {
            // The class's Dispose then disposes tidon a second time.
            tidon.Dispose();
            Assert.Throws<COMException>(() => tidon.GenerarRMT(new object[] { "a" }));
        }
    }

    public class ConexionPerdidaTests : IDisposable
    {
        /// <summary>
        /// There is no login in the constructor: each test connects its own clients and restarts
        /// the server between calls.
        /// </summary>
        private readonly Servidor servidor = new Servidor();
        private object owner;

        [Fact]
        public void RetryingCalls_ReconnectReplayTheLoginAndRetry()
        {
            KNmTidon tidon = servidor.Conectar("ana");
            int numero;
            object parametros = DBNull.Value;
            servidor.Reiniciar();
            // The old channel died with the first host, and the new session has no user. The call
            // still succeeds, so the client must reconnect and sign in again before retrying.
            Assert.Equal(DBNull.Value, tidon.AS_ApplyUpdates("perdida", new object[] { new object[] { 1 } }, 0, out numero, ref owner));
            servidor.Reiniciar();
            Assert.Equal(new object[] { new object[] { 1 } }, tidon.AS_GetRecords("perdida", -1, out numero, 0, null, ref parametros, ref owner));
            servidor.Reiniciar();
            object datos;
            string error;
            Assert.Equal(0, tidon.EjecutarSQL(new object[] { "select 1" }, out datos, out error));
        }

        [Fact]
        public void GenericAndExecute_ReportTheLossWithoutReconnecting()
        {
            // Each loss is checked on a separate client, so that the first call after the restart
            // is the one under test.
            KNmTidon generic = servidor.Conectar("ana");
            KNmTidon execute = servidor.Conectar("ana");
            servidor.Reiniciar();
            object datos;
            COMException ex = Assert.Throws<COMException>(() => generic.Generic(new object[] { "a" }, out datos));
            // Only the end of the message is checked, because the text may carry more in front of
            // it.
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", ex.Message);
            // The next call still fails, because no reconnection followed the reported loss.
            Assert.Throws<COMException>(() => generic.GenerarRMT(new object[] { "a" }));
            object parametros = null;
            Assert.Throws<COMException>(() => execute.AS_Execute("perdida", "update", ref parametros, ref owner));
            Assert.Throws<COMException>(() => execute.GenerarRMT(new object[] { "a" }));
        }

        [Fact]
        public void UpdatesThatTimeOut_AreNotSentAgain()
        {
            KNmTidon tidon = servidor.Conectar("ana");
            // Reads the client's private channel field "com" to shorten its timeout, which relies
            // on that name and on the field holding an IContextChannel.
            FieldInfo canal = typeof(KNmTidon).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance);
            ((IContextChannel)canal.GetValue(tidon)).OperationTimeout = TimeSpan.FromMilliseconds(500);
            // 2000 ms of delay against a 500 ms timeout: the server adds the row, then answers
            // after the client has given up.
            Server.Demora = 2000;
            int numero;
            Assert.Throws<COMException>(() => tidon.AS_ApplyUpdates("demora", new object[] { new object[] { 1 } }, 0, out numero, ref owner));
            // A fresh client and session, again with the short timeout.
            tidon = servidor.Conectar("ana");
            ((IContextChannel)canal.GetValue(tidon)).OperationTimeout = TimeSpan.FromMilliseconds(500);
            object datos;
            string error;
            Assert.Throws<COMException>(() => tidon.EjecutarSQL(new object[] { "update" }, out datos, out error));
            // Reset before the read, so that AS_GetRecords is not delayed as well.
            Server.Demora = 0;
            object parametros = DBNull.Value;
            // Exactly one row, the one from the single attempt that timed out, which shows the
            // update was not resent.
            Assert.Single((object[])tidon.AS_GetRecords("demora", -1, out numero, 0, null, ref parametros, ref owner));
        }

        public void Dispose()
        {
            // Demora is static and would slow later tests, so it is reset here too in case the
            // test failed before its own reset.
            Server.Demora = 0;
            servidor.Dispose();
        }
    }
}
