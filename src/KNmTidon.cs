/*
 * Exposes a WCF session to COM clients: each IAppServer and IKNmTidon method casts or normalizes
 * its variant arguments, forwards them to the ITidonService channel held in com, and turns
 * failures into COMException. Set_Appserver must run first, since the constructor leaves com null,
 * and ProgramLogin should follow, because it records the login data that InicializaServer replays.
 * On a CommunicationException, AS_ApplyUpdates, AS_GetRecords, AS_DataRequest,
 * AS_GetProviderNames, AS_GetParams, AS_RowRequest and EjecutarSQL rebuild the channel, log in
 * again and repeat the call once; the other methods report the error instead.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Midas;
using System.ServiceModel;
using ValreviaDiscovery;
using KNmTidonBD.ServiceReference;

#region Metodos COM - Definicion

namespace KNmTidonBD
{
    #region Metodos y Propiedades AplicacionWeb (_Appserver)

    [ComVisibleAttribute(true), ClassInterface(ClassInterfaceType.AutoDual), GuidAttribute("33892511-4F22-460E-9701-C4478466A8A3"), ProgId("KNmTidonBD.KNmTidon")]
    public class KNmTidon : KNmTidonBD.IKNmTidon, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// The WCF channel that every call goes through. It is null until Set_Appserver runs and is
        /// replaced by each later Set_Appserver or reconnect. It is cast to IClientChannel and
        /// IContextChannel to abort or close it and to read its operation timeout.
        /// </summary>
        private KNmTidonBD.ServiceReference.ITidonService com;

        /// <summary>
        /// Login input from the most recent ProgramLogin, kept so InicializaServer can log in again
        /// on a fresh channel with the same data.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Output and error text of the last automatic re-login; g_Txterror becomes the
        /// COMException message when that login returns 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;

        /// <summary>
        /// Host and port from the last Set_Appserver, reused by InicializaServer to build the
        /// replacement channel.
        /// </summary>
        private string g_host;
        private string g_port;

        #region IAppServer Members
        /// <summary>
        /// Sends a client delta to the server and returns the server's result. A lost connection
        /// triggers one reconnect and resend, and ErrorCount and OwnerData then come from that
        /// second call.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // Started before the call so the timeout handler can compare the time spent with
            // OperationTimeout. For example, with a 60 s OperationTimeout a timeout after 2 s is
            // retried, but one after 60 s is not.
            Stopwatch inicio = Stopwatch.StartNew();
            try
            {
                object returnValue = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is handed back as DBNull.Value, and both retry paths below do the
                // same.
                if (returnValue == null)
                {
                    return DBNull.Value;
                }

                return returnValue;
            }
            catch (FaultException ex)
            {
                // Service faults carry the server's message alone, without the exception type name
                // that the other branches prefix.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // The reconnect throws a COMException if the re-login returns 1; otherwise the
                // delta is sent once more on the new channel.
                InicializaServer();
                object returnValue = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (returnValue == null)
                {
                    return DBNull.Value;
                }

                return returnValue;
            }
            catch (TimeoutException ex)
            {
                // A timeout that took the whole operation time may come after the server applied
                // the delta, so it is not sent again. One that comes sooner is a lost connection
                // (Mono reports it so) and is retried like one.
                if (inicio.Elapsed >= ((IContextChannel)com).OperationTimeout)
                {
                    throw new COMException(ex.GetType().FullName + MensajeInactividad);
                }

                InicializaServer();
                object returnValue = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (returnValue == null)
                {
                    return DBNull.Value;
                }

                return returnValue;
            }
            catch(Exception ex)
            {
                // Any other failure becomes a COMException whose message starts with the exception
                // type name. This includes a NullReferenceException when Set_Appserver never ran.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Reads records from a provider after normalizing CommandText and Params, because the
        /// service signature takes a string and an object[].
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }

            // Params is turned into an object[]: an array passes unchanged, DBNull becomes {""},
            // and any other value x becomes {x}.
            if (Params is DBNull)
            {
                Params = "";
            }

            object[] PParams;
            if (Params is object[] && !(Params is DBNull))
            {
                PParams = (object[])Params;
            }
            else
            {
                PParams = new object[1];
                PParams[0] = Params;
            }


            try
            {
                object returnValue = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref PParams, ref OwnerData);

                // The PParams the server sends back are not copied to the caller; Params is set to
                // an empty string on every successful path.
                Params = "";
                return returnValue;

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object returnValue = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref PParams, ref OwnerData);

                Params = "";
                return returnValue;
            }
            catch (TimeoutException)
            {
                // Unlike AS_ApplyUpdates, every timeout here is retried once after reconnecting,
                // whatever time was already spent.
                InicializaServer();
                object returnValue = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref PParams, ref OwnerData);

                Params = "";
                return returnValue;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Sends a data request to a provider; Data must be either DBNull, which is sent as {""},
        /// or an object[].
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] pData;

            if (!(Data is DBNull))
            {
                // Any other type makes this cast throw InvalidCastException before the try, so it
                // reaches the caller without the COMException conversion.
                pData = (object[])Data;
            }
            else
            {
                pData = new object[1];
                pData[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, pData);

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, pData);
            }
            catch (TimeoutException ex)
            {
                // Timeouts are not retried here; the caller gets the type name followed by the
                // inactivity message.
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the server's provider names. A lost connection is retried once after
        /// reconnecting, and a timeout is reported with the inactivity message.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns a provider's parameters, passing OwnerData both ways; error handling matches
        /// AS_GetProviderNames.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a row request with its type code unchanged; error handling matches
        /// AS_GetProviderNames.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Runs a provider command on the server, with Params and OwnerData passed by reference in
        /// both directions.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Unlike the other AS_ methods, a lost connection is not retried here; only its
                // message is passed on.
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion

        #endregion

        #region Metodos y funciones Publicas

        /// <summary>
        /// Appended to the exception type name: directly in the AS_ methods and Generic, and after
        /// two spaces elsewhere, for example System.TimeoutException followed by this text.
        /// </summary>
        private string MensajeInactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Leaves com null, so Set_Appserver must run before any service call.
        /// </summary>
        public KNmTidon()
        {
        }

        /// <summary>
        /// Reconnects after a lost connection: it rebuilds the channel from the stored host and
        /// port, then logs in again with the data from the last ProgramLogin.
        /// </summary>
        private void InicializaServer()
        {
            // Set_Appserver aborts the old channel and replaces com, so the login below and the
            // retried call both use the new channel.
            Set_Appserver(g_host, g_port);
            //Sincronizar la sesion con el Servidor
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                // Only a result of 1 stops the retry. ProgramLogin turns communication and timeout
                // errors into 0, so those do not throw here.
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Stores host and port for later reconnects and swaps in a new channel that ServiceWrapper
        /// builds for them.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;

            // The previous channel is aborted before it is replaced, so its connection is released.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            com = new ServiceWrapper<KNmTidonBD.ServiceReference.ITidonService>(host, port).Channel;

        }

        /// <summary>
        /// Logs in on the current channel, copies the server's output array and error text to the
        /// out parameters, and returns the server's result.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast, so the value is kept for InicializaServer even when it
                // is not an object[].
                g_data_in = p_data_in;
                // A value that is not an object[] throws InvalidCastException, which the last
                // catch turns into a COMException with its message.
                object[] pDataIn = (object[])p_data_in;
                object[] pDataOut;

                int returnValue = com.ProgramLogin(pDataIn, out pDataOut, out p_txtError);

                p_data_out = pDataOut;

                return returnValue;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Communication and timeout failures are not thrown: the caller gets a return
                // value of 0, a boxed 0 as output, and the exception message in p_txtError.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// Runs a generic server operation. DBNull input is sent as {""}, and anything else must be
        /// an object[], because the cast sits before the try.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] _pDataIN;
            if (pDataIN is DBNull)
            {
                _pDataIN = new object[1];
                _pDataIN[0] = "";
            }
            else
            {
                _pDataIN = (object[])pDataIN;
            }

            try
            {
                object[] pDataOut;
                int returnvalue = com.Generic(_pDataIN, out pDataOut);
                pDataOUT = pDataOut;
                return returnvalue;

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // A lost connection is not retried here; it is reported like a timeout, with the
                // inactivity message.
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the server's current date and time. Every failure is thrown as a COMException,
        /// with two spaces between the type name and the message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a program code to the server; errors are reported as in BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends an object[] of entries with three strings and returns the server's output array.
        /// The cast is inside the try, so a wrong type becomes a COMException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] arr_Programa = (object[])pArrPrograma;

                object[] pDataOut;

                com.BuscarPathProgramaArreglo(arr_Programa, pStParams, pStTipUsua, pStCodUsua, out pDataOut);

                pDataOUT = pDataOut;


            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Casts the input to object[] inside the try and returns the server's integer result;
        /// failures follow BuscarFechaServidor's format.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {

            try
            {
                object[] p_dataIN = (object[])pDataIN;

                return com.GenerarRMT(p_dataIN);

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the input as object[] and returns nothing; errors are reported as in
        /// BuscarFechaServidor.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] p_dataIN = (object[])pDataIN;

                com.AsignaEmpresa(p_dataIN);

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Runs a server statement and returns its result, output array and error text. Lost
        /// connections are retried once after reconnecting, and so are timeouts that came before
        /// OperationTimeout.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            // Measures the time spent so the timeout handler can tell an early connection loss
            // from a full timeout.
            Stopwatch inicio = Stopwatch.StartNew();
            try
            {
                object[] p_datain = (object[])pDataIN;

                object[] p_dataout;

                int returnValue = com.EjecutarSQL(p_datain, out p_dataout, out pStError);

                pDataOUT = p_dataout;
                return returnValue;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // The input is cast again because the locals of the try block are out of scope in
                // the catch.
                object[] p_datain = (object[])pDataIN;

                object[] p_dataout;

                int returnValue = com.EjecutarSQL(p_datain, out p_dataout, out pStError);

                pDataOUT = p_dataout;
                return returnValue;
            }
            catch (TimeoutException ex)
            {
                // A timeout that took the whole operation time may come after the server ran the
                // statement, so it is not sent again. One that comes sooner is a lost connection
                // (Mono reports it so) and is retried like one.
                if (inicio.Elapsed >= ((IContextChannel)com).OperationTimeout)
                {
                    throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
                }

                InicializaServer();
                object[] p_datain = (object[])pDataIN;

                object[] p_dataout;

                int returnValue = com.EjecutarSQL(p_datain, out p_dataout, out pStError);

                pDataOUT = p_dataout;
                return returnValue;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Nothing subscribes this handler, so faults are noticed only when a call throws.
        /// </summary>
        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Shuts the channel down if one was ever created.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                // A faulted channel is aborted because calling Close on a WCF channel in that
                // state throws; a healthy channel is closed normally.
                if (((IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }


        }

        #endregion
    }
}
#endregion
