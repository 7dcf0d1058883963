// Plain stand-in for the Tidon application server, which can't be had here: it serves the
// contract of the library in memory so that KNmTidon's calls can run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using KNmTidonBD.ServiceReference;
using ValreviaDiscovery;

namespace TidonServer
{
    /// <summary>
    /// One instance per session. Rows are kept per provider name and shared by all sessions.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class TidonServer : ITidonService
    {
        private static readonly Dictionary<string, List<object[]>> rows = new Dictionary<string, List<object[]>>();

        /// <summary>
        /// What ActualizarSalidas and AsignaEmpresa received, in order.
        /// </summary>
        public static readonly List<string> Salidas = new List<string>();
        public static readonly List<object[]> Empresas = new List<object[]>();

        /// <summary>
        /// Milliseconds that AS_ApplyUpdates and EjecutarSQL wait, after doing their work, before
        /// they answer.
        /// </summary>
        public static int Demora;

        private string usuario;

        public static void Main(string[] args)
        {
            ServiceHost host = Start(int.Parse(args[0]));
            Console.WriteLine("TidonServer listening on " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Start(int port)
        {
            ServiceHost host = new ServiceHost(typeof(TidonServer));
            ObjectArraySerializer.Apply(host.AddServiceEndpoint(typeof(ITidonService),
                new CustomBinding(new TextMessageEncodingBindingElement(), new TcpTransportBindingElement()),
                "net.tcp://localhost:" + port + "/").Contract);
            host.Open();
            return host;
        }

        private void SignedIn()
        {
            if (usuario == null)
            {
                throw new FaultException("Sesion no iniciada: ejecute ProgramLogin");
            }
        }

        private static List<object[]> Provider(string name)
        {
            List<object[]> list;
            if (!rows.TryGetValue(name, out list))
            {
                rows[name] = list = new List<object[]>();
            }
            return list;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string user = pDataIN != null && pDataIN.Length > 0 ? Convert.ToString(pDataIN[0]) : "";
            if (user == "")
            {
                pDataOUT = new object[0];
                pStError = "Falta el codigo de usuario";
                return 1;
            }
            usuario = user;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            SignedIn();
            lock (rows)
            {
                Provider(ProviderName).AddRange(((object[])Delta).Cast<object[]>());
            }
            ErrorCount = 0;
            Thread.Sleep(Demora);
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            SignedIn();
            lock (rows)
            {
                List<object[]> list = Provider(ProviderName);
                object[] result = list.Take(Count == -1 ? list.Count : Count).ToArray<object>();
                RecsOut = result.Length;
                return result;
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            SignedIn();
            return Data;
        }

        public object AS_GetProviderNames()
        {
            SignedIn();
            lock (rows)
            {
                return rows.Where(p => p.Value.Count > 0).Select(p => (object)p.Key).ToArray();
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            SignedIn();
            lock (rows)
            {
                return Provider(ProviderName).Count;
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            SignedIn();
            lock (rows)
            {
                return Provider(ProviderName).FirstOrDefault(r => Equals(r[0], ((object[])Row)[0]));
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            SignedIn();
            if (string.IsNullOrEmpty(CommandText))
            {
                throw new FaultException("El texto del comando esta vacio");
            }
            Params = CommandText;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            SignedIn();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            SignedIn();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            SignedIn();
            lock (Salidas)
            {
                Salidas.Add(pStCodProg);
            }
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            SignedIn();
            pDataOUT = pArrPrograma.Concat(new object[] { pStParams, pStTipUsua, pStCodUsua }).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            SignedIn();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            SignedIn();
            lock (Empresas)
            {
                Empresas.Add(pDataIN);
            }
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            SignedIn();
            if (string.IsNullOrEmpty(Convert.ToString(pDataIN[0])))
            {
                pDataOUT = new object[0];
                pStError = "La sentencia SQL esta vacia";
                return 1;
            }
            pDataOUT = pDataIN;
            pStError = "";
            Thread.Sleep(Demora);
            return 0;
        }
    }
}
