/*
 * Declares the COM-visible contract, fixed by its GUID, that KNmTidon exposes alongside the Midas
 * IAppServer members. Arguments arrive as object variants, which KNmTidon casts to arrays before
 * calling the WCF service.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmTidonBD
{
	[ComVisibleAttribute(true), GuidAttribute("BBAF6E7D-EDB4-4457-931B-29A38F6D83CE")]
	public interface IKNmTidon 
	{
		void Set_Appserver(string host, string port);

		int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
