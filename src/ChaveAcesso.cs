using System.Runtime.Serialization;

namespace Modelo
{
	/// <summary>
	/// Resposta JSON da API nacional a uma consulta de NFS-e, lida com DataContractJsonSerializer.
	/// </summary>
	[DataContract]
	public class ChaveAcesso
	{
		[DataMember(Name = "nfseXmlGZipB64")]
		private string nfseXmlGZipB64;

		public string getNfseXmlGZipB64()
		{
			return nfseXmlGZipB64;
		}
	}
}
