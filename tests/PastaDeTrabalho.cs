using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace plugins.Tests
{
	/// <summary>
	/// Cada teste roda numa pasta de trabalho temporária, pois o plug-in lê e grava
	/// configurador/, controle/ e lotes/ relativos a ela.
	/// </summary>
	public abstract class PastaDeTrabalho : IDisposable
	{
		private readonly string anterior = Directory.GetCurrentDirectory();
		protected readonly string pasta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		protected PastaDeTrabalho()
		{
			Directory.CreateDirectory(pasta);
			Directory.SetCurrentDirectory(pasta);
		}

		protected static void Grava(string caminho, string conteudo)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caminho)));
			File.WriteAllText(caminho, conteudo);
		}

		protected const string NACIONAL = "http://www.sped.fazenda.gov.br/nfse";

		protected static XmlDocument Serializa(object objeto)
		{
			StringWriter texto = new StringWriter();
			new XmlSerializer(objeto.GetType()).Serialize(texto, objeto);
			XmlDocument xml = new XmlDocument();
			xml.LoadXml(texto.ToString());
			return xml;
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(anterior);
			Directory.Delete(pasta, true);
		}
	}
}
