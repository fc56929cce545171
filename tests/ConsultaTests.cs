using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using nfsecomum;
using Xunit;

namespace plugins.Tests
{
	/// <summary>
	/// As consultas por chave e por RPS, contra o stand-in da API nacional, iniciado uma vez numa porta
	/// livre e nunca fechado (fechá-lo sob o Mono derrubava às vezes o processo dos testes). Ele serve a
	/// pasta relativa nfse/, a da pasta de trabalho do teste que roda.
	/// </summary>
	public class ConsultaTests : PastaDeTrabalho
	{
		/// <summary>
		/// A static readonly field is set once, when the class is first used, so every test shares
		/// the one server. The server is never stopped.
		/// </summary>
		private static readonly string url = IniciaServidor();
		/// <summary>
		/// xUnit builds a new instance of the class for each test, so each test gets its own
		/// plug-in object.
		/// </summary>
		private readonly IPluginSolucao plugin = new plugin_el_rtc();

		private static string IniciaServidor()
		{
			// Binding port 0 makes the OS pick a free loopback port, which is read back and
			// released before HttpListener takes it.
			TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
			livre.Start();
			int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
			livre.Stop();
			SefinNacional.Servidor.Inicia("http://localhost:" + porta + "/SefinNacional/", "nfse");
			return "http://localhost:" + porta + "/SefinNacional/nfse";
		}

		private string ConsultarLoteRps(string chave)
		{
			BeltaroConsultarLoteRpsEnvio envio = Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
			// The key is passed in as the lot's Protocolo, which is what this query looks up.
			envio.ConsultarLoteRpsEnvio.Protocolo = chave;
			string resposta = "";
			plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
			return resposta;
		}

		private string ConsultarNfseRps()
		{
			string resposta = "";
			plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml"), url, null, ref resposta);
			return resposta;
		}

		[Fact]
		public void ConsultarLoteRpsDevolveANfsePelaChave()
		{
			string resposta = ConsultarLoteRps(CHAVE);

			Assert.Contains("<Situacao>4</Situacao>", resposta);
			Assert.Contains("<InfNfse><Numero>42</Numero><CodigoVerificacao>" + CHAVE + "</CodigoVerificacao>", resposta);
			Assert.Contains("<IdentificacaoRps><Numero>15</Numero><Serie>1</Serie>", resposta);
			Assert.Contains("<NfseXml><![CDATA[" + File.ReadAllText(Path.Combine("nfse", CHAVE + ".xml")) + "]]></NfseXml>", resposta);
			// The query also leaves the key in lotes/<CNPJ>/NF42, named after the NFS-e number.
			Assert.Equal(CHAVE, File.ReadAllText(Path.Combine("lotes", "12345678000199", "NF42")).Trim());
		}

		[Fact]
		public void ConsultarLoteRpsEmProcessamentoChaveDesconhecidaESemToken()
		{
			string emProcessamento = new string('1', 50);
			File.WriteAllText(Path.Combine("nfse", emProcessamento + ".xml"), "");
			string resposta = ConsultarLoteRps(emProcessamento);
			Assert.Contains("<Situacao>3</Situacao>", resposta);
			Assert.Contains("<Codigo>EM_PROCESSAMENTO</Codigo>", resposta);

			string desconhecida = new string('9', 50);
			resposta = ConsultarLoteRps(desconhecida);
			Assert.Contains("<Codigo>E99</Codigo><Mensagem>{", resposta);
			Assert.Contains(desconhecida, resposta);

			// Overwriting the .ini leaves no token= line, so the configurador lookup gives "" and
			// the plug-in throws.
			File.WriteAllText(Path.Combine("configurador", "12345678000199.ini"), "calculaPisCofins=sim");
			Assert.Equal("Token NFSe não informado.", Assert.Throws<Exception>(() => ConsultarLoteRps(CHAVE)).Message);
		}

		[Fact]
		public void ConsultarNfseRpsDevolveANfsePeloControle()
		{
			// This adds a line break to the end of the control file, and the RPS lookup must still
			// succeed.
			File.AppendAllText(Path.Combine("controle", "12345678000199.15.1"), "\r\n");
			string resposta = ConsultarNfseRps();

			Assert.StartsWith("<ConsultarNfseRpsResposta", resposta);
			Assert.Contains("<InfNfse><Numero>42</Numero><CodigoVerificacao>" + CHAVE + "</CodigoVerificacao>", resposta);
			Assert.Contains("<IdentificacaoRps><Numero>15</Numero><Serie>1</Serie>", resposta);
		}

		[Fact]
		public void AsDuasConsultasDizemSeOPrestadorEOptanteDoSimplesNacional()
		{
			// opSimpNac 1 in the NFS-e gives OptanteSimplesNacional 2, and opSimpNac 3 gives 1.
			// Both queries must map it the same way.
			Assert.Contains("<OptanteSimplesNacional>2</OptanteSimplesNacional>", ConsultarLoteRps(CHAVE));

			string nfse = Path.Combine("nfse", CHAVE + ".xml");
			File.WriteAllText(nfse, File.ReadAllText(nfse).Replace("<opSimpNac>1</opSimpNac>", "<opSimpNac>3</opSimpNac>"));
			Assert.Contains("<OptanteSimplesNacional>1</OptanteSimplesNacional>", ConsultarLoteRps(CHAVE));
			Assert.Contains("<OptanteSimplesNacional>1</OptanteSimplesNacional>", ConsultarNfseRps());
		}

		[Fact]
		public void ConsultarNfseRpsSemArquivoDeControle()
		{
			// With no control file for prestador 12345678000199, RPS 15, series 1, the query
			// answers with error E99.
			File.Delete(Path.Combine("controle", "12345678000199.15.1"));
			Assert.Contains("<Codigo>E99</Codigo>", ConsultarNfseRps());
		}
	}
}
