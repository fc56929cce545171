// Stand-in da API nacional da NFS-e (Sefin Nacional), não o servidor real: serve as NFS-e em XML
// de uma pasta, cada uma em <chaveAcesso>.xml. GET <prefixo>nfse/<chave> responde 200 com
// {"chaveAcesso":"<chave>","nfseXmlGZipB64":"<o arquivo em gzip e Base64>"}, com "" para um arquivo
// vazio (NFS-e em processamento), e 404 com um erro em JSON quando não há arquivo.
// Uso: SefinNacional.exe <prefixo> <pasta>, por exemplo http://localhost:8080/SefinNacional/ nfse
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;

namespace SefinNacional
{
	public static class Servidor
	{
		public static void Main(string[] args)
		{
			Inicia(args[0], args[1]);
			Console.WriteLine("SefinNacional (stand-in) em " + args[0] + ", servindo " + args[1]);
			Thread.Sleep(Timeout.Infinite);
		}

		public static void Inicia(string prefixo, string pasta)
		{
			HttpListener servidor = new HttpListener();
			servidor.Prefixes.Add(prefixo);
			servidor.Start();
			new Thread(() =>
			{
				while (servidor.IsListening)
				{
					try
					{
						Responde(servidor.GetContext(), pasta);
					}
					catch (Exception e)
					{
						Console.Error.WriteLine(e.Message);
					}
				}
			}) { IsBackground = true }.Start();
		}

		private static void Responde(HttpListenerContext contexto, string pasta)
		{
			string[] segmentos = contexto.Request.Url.Segments;
			string chave = segmentos[segmentos.Length - 1];
			string arquivo = Path.Combine(pasta, chave + ".xml");
			string json;
			if (segmentos.Length > 1 && segmentos[segmentos.Length - 2] == "nfse/" && File.Exists(arquivo))
			{
				json = "{\"chaveAcesso\":\"" + chave + "\",\"nfseXmlGZipB64\":\"" + Compacta(File.ReadAllBytes(arquivo)) + "\"}";
			}
			else
			{
				contexto.Response.StatusCode = 404;
				json = "{\"erros\":[{\"codigo\":\"E404\",\"descricao\":\"NFS-e não encontrada para a chave de acesso " + chave + "\"}]}";
			}
			byte[] corpo = Encoding.UTF8.GetBytes(json);
			contexto.Response.ContentType = "application/json";
			contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
			contexto.Response.Close();
		}

		private static string Compacta(byte[] xml)
		{
			if (xml.Length == 0)
				return "";
			MemoryStream saida = new MemoryStream();
			using (GZipStream gzip = new GZipStream(saida, CompressionMode.Compress))
			{
				gzip.Write(xml, 0, xml.Length);
			}
			return Convert.ToBase64String(saida.ToArray());
		}
	}
}
