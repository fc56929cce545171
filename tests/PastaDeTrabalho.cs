using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace plugins.Tests
{
	/// <summary>
	/// Cada teste roda numa pasta de trabalho temporária com uma cópia das amostras do exemplo
	/// (configurador/, controle/, nfse/ e os envelopes), pois o plug-in lê e grava pastas relativas a ela.
	/// </summary>
	public abstract class PastaDeTrabalho : IDisposable
	{
		protected const string NACIONAL = "http://www.sped.fazenda.gov.br/nfse";
		protected const string CHAVE = "35503081212345678000199000000000004225121234567897";
		private readonly string anterior = Directory.GetCurrentDirectory();
		private readonly string pasta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		protected PastaDeTrabalho()
		{
			string amostras = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "amostras");
			foreach (string arquivo in Directory.GetFiles(amostras, "*", SearchOption.AllDirectories))
			{
				string copia = Path.Combine(pasta, arquivo.Substring(amostras.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(copia));
				File.Copy(arquivo, copia);
			}
			Directory.SetCurrentDirectory(pasta);
		}

		protected static T Le<T>(string arquivo)
		{
			using (StreamReader leitor = new StreamReader(arquivo))
			{
				return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
			}
		}

		protected static XmlDocument Serializa(object objeto)
		{
			StringWriter texto = new StringWriter();
			new XmlSerializer(objeto.GetType()).Serialize(texto, objeto);
			XmlDocument xml = new XmlDocument();
			xml.LoadXml(texto.ToString());
			return xml;
		}

		public virtual void Dispose()
		{
			Directory.SetCurrentDirectory(anterior);
			Directory.Delete(pasta, true);
		}
	}
}
