using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Resposta.Sucesso
{
	/// <summary>
	/// Resposta de sucesso da API nacional: a chave de acesso e a NFS-e em XML gzip Base64.
	/// </summary>
	[DataContract]
	public class RespostaSucesso
	{
		[DataMember(Name = "chaveAcesso")]
		public string ChaveAcesso { get; set; }

		[DataMember(Name = "nfseXmlGZipB64")]
		public string NfseXmlGZipB64 { get; set; }

		public static T DeserializeJson<T>(string json)
		{
			using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
			{
				return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
			}
		}
	}
}
