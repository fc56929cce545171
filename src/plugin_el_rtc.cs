/*
 * Bridges ABRASF-style requests and the national NFS-e REST service. The lot and RPS queries fetch
 * a note by access key with an HTTPS GET, unpack the gzip-compressed, Base64-encoded XML from the
 * JSON reply, deserialize it and rewrite its key fields as ABRASF XML, returned through a ref
 * string. Converters turn one RPS into a national DPS object and a cancellation request into an
 * event object, without sending either. Files carry state between calls: the DPS converter stores
 * the DPS Id under lotes, the lot query stores the access key there, and the RPS query reads its
 * key from controle. Each request resets process-wide TLS settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Runtime.Serialization.Json;
using nfsecomum;
using nfsetipos;
using Modelo;
using Funcoes;

namespace plugins
{
	/// <summary>
	/// Implements IPluginSolucao with public entry points that take a request, a base URL and a
	/// client certificate and hand their result back in a ref string. BeltaroEnviarLoteRpsSincrono
	/// and BeltaroConsultarNfse answer with Rotinas.OperacaoNaoImplementada instead of calling the
	/// service. The private helpers at the end do the HTTP, gzip, path-check and key-file work.
	/// </summary>
	public class plugin_el_rtc : IPluginSolucao
	{
		/// <summary>
		/// Returned by Versao as the plugin version; the longer VERSAO text below appears only in
		/// log lines.
		/// </summary>
		private const string VERSAONOVA = "2";
		private const string VERSAO = "v2 15/12/2025";
		private const string NAMESPACE = "http://www.sped.fazenda.gov.br/nfse";
		private const string VERSAO_DPS_ENVIO = "1.02";
		/// <summary>
		/// Written as the versao attribute of the DPS, of both cancellation events and of their
		/// pedRegEvento, so changing it changes every document built here.
		/// </summary>
		private const string VERSAO_DPS_ATUAL = "1.01";

		/// <summary>
		/// Reports VERSAONOVA, not the dated VERSAO text.
		/// </summary>
		public void Versao(ref string versao)
		{
			versao = VERSAONOVA;
		}

		/// <summary>
		/// Fills both fixed addresses on every call and reads no configuration.
		/// </summary>
		public void RetornaURLs(ref string producao, ref string homologacao)
		{
			producao = "https://sefin.nfse.gov.br/sefinnacional";
			homologacao = "https://sefin.producaorestrita.nfse.gov.br/SefinNacional";
		}

		/// <summary>
		/// Accepts the server certificate only when the SSL policy check reports no errors, logging
		/// its name first; the HTTP helpers install an inline lambda with the same rule rather than
		/// this method.
		/// </summary>
		private static bool ValidaCertificado(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			Log.WriteLine("Validando certificado: " + certificate.GetName());
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}
		#region envio
		/// <summary>
		/// Makes no request: tentativas and intervalo are not read, and resposta becomes whatever
		/// Rotinas.OperacaoNaoImplementada returns for the operation name.
		/// </summary>
		public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
		{
			Log.WriteLine("plugin_nacional_rtc BeltaroEnviarLoteRpsSincrono " + VERSAO);
			resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
		}
		#endregion
		#region consulta
		/// <summary>
		/// Treats Protocolo as the national access key and reads the note with one GET. The reply
		/// takes one of three shapes: Situacao 4 with the note summary and full XML when the JSON
		/// carries a usable payload, Situacao 3 with EM_PROCESSAMENTO when the payload field is
		/// empty or does not start with "H4s", and Situacao 3 with E99 carrying the escaped raw
		/// reply when the field name is absent. Decoding and XML failures are not caught here and
		/// reach the caller.
		/// </summary>
		public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_nacional_rtc BeltaroConsultarLoteRps " + VERSAO);

			// Remove a barra final se existir
			while (url.EndsWith("/"))
				url = url.Substring(0, url.Length - 1);


			// The protocol is used as given, without trimming, so any surrounding spaces end up in
			// the URL path.
			string chaveAcesso = envio.ConsultarLoteRpsEnvio.Protocolo;

			// The token comes from the configurator by provider CPF/CNPJ; a blank result makes
			// MontaUrlComToken throw, so a provider with no token ends in an exception rather than
			// an E99 reply.
			string token = FunGenericas.BuscaChaveConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);


			// The trailing slashes were stripped above, so a base ending in "nfse/" or "nfse//" is
			// first cut to "nfse" and then becomes "nfse/" followed by the key.
			string url_Consulta = url + "/" + chaveAcesso;


			// TransmiteGET returns the body for error statuses too, or the exception text when no
			// response arrived, so the branch below is chosen by the content of the text and not
			// by the HTTP status.
			resposta = TransmiteGET(url_Consulta, certificado, token);
			Log.WriteLine("RESPOSTA TRANSMITE \n" + resposta);

			// A plain substring test: any reply text containing the field name takes this branch,
			// and all other text, including error JSON, becomes an E99 message.
			if (resposta.Contains("nfseXmlGZipB64"))
			{
				// 🔹 Tenta ler o objeto JSON padrão da API
				Modelo.ChaveAcesso objeto;
				DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Modelo.ChaveAcesso));
				MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(resposta));

				objeto = (Modelo.ChaveAcesso)deserializer.ReadObject(ms);
				string base64XmlGzip = objeto.getNfseXmlGZipB64();

				// An empty payload, or one that does not start with "H4s" after trimming, is
				// reported as still processing with Situacao 3 and code EM_PROCESSAMENTO; no key
				// file is written in that case.
				if (string.IsNullOrEmpty(base64XmlGzip) || !base64XmlGzip.Trim().StartsWith("H4s"))
				{
					resposta =
						"<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
							"<Situacao>3</Situacao>" +
							"<ListaMensagemRetorno>" +
								"<MensagemRetorno>" +
									"<Codigo>EM_PROCESSAMENTO</Codigo>" +
									"<Mensagem>NFSe em processamento no Ambiente Nacional</Mensagem>" +
								"</MensagemRetorno>" +
							"</ListaMensagemRetorno>" +
						"</ConsultarLoteRpsResposta>";

					// Returning here skips the final RESPOSTA log at the end of the method.
					Log.WriteLine("NFSe ainda em processamento");
					return;
				}

				// The same JSON is deserialized twice, once above into Modelo.ChaveAcesso and again
				// here into RespostaSucesso. Both reads must keep agreeing on the payload field.
				Resposta.Sucesso.RespostaSucesso respostaSucesso = Resposta.Sucesso.RespostaSucesso.DeserializeJson<Resposta.Sucesso.RespostaSucesso>(resposta);
				string nfseXmlGZipB64 = respostaSucesso.NfseXmlGZipB64;
				string chave = respostaSucesso.ChaveAcesso;
				// This first decode serves only to read nNFSe and store the key file; the payload
				// is decoded a second time further down to build the reply.
				byte[] compressed = Convert.FromBase64String(nfseXmlGZipB64);
				string decompressed = Unzip(compressed);
				Log.WriteLine("Nota Fiscal: \n" + decompressed);

				XmlDocument doc = new XmlDocument();
				// LoadXml throws XmlException on malformed content; it is not caught, and resposta
				// still holds the raw JSON from the GET at that point.
				doc.LoadXml(decompressed);
				// The "*" namespace URI matches nNFSe in any namespace. Only the first match names
				// the key file, and a note without it writes no file but still gets a reply.
				XmlNodeList nNFSeList = doc.GetElementsByTagName("nNFSe", "*");
				if (nNFSeList != null && nNFSeList.Count > 0)
				{
					// The folder is lotes/<provider document>, created on demand;
					// CaminhoDentroDaPasta throws if the document text would resolve outside
					// lotes, for example one containing "..\..".
					string pasta = CaminhoDentroDaPasta("lotes", Path.Combine("lotes", envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item));
					if (!Directory.Exists(pasta))
					{
						Directory.CreateDirectory(pasta);
					}
					string caminho = CaminhoDentroDaPasta("lotes", Path.Combine(pasta, "NF" + nNFSeList[0].InnerText));
					Log.WriteLine("Gravando arquivo Nota fiscal na pasta lotes: \n" + caminho);
					System.IO.StreamWriter arquivoChave = new System.IO.StreamWriter(caminho);
					arquivoChave.WriteLine(chave);
					arquivoChave.Close();
				}

				// Descompacta XML Gzip
				byte[] base64Data = Convert.FromBase64String(base64XmlGzip);
				// From here resposta holds the note XML itself; it is the serializer input and is
				// also placed inside the CDATA of the reply built below.
				resposta = Unzip(base64Data);
				Log.WriteLine("nota: \n" + resposta);

				// Converte XML da nota para objeto NFSe
				Stream ms2 = new MemoryStream(512000);
				byte[] data = System.Text.Encoding.UTF8.GetBytes(resposta);
				ms2.Write(data, 0, data.Length);
				ms2.Seek(0, SeekOrigin.Begin);

				// XmlSerializer maps the note to TCNFSe of the v1_02 model; a root element or
				// namespace that does not match throws InvalidOperationException, which is not
				// caught here.
				var serializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_nacional_NFSe_v1_02.TCNFSe));
				nfse_nacional_NFSe_v1_02.TCNFSe nfse_v1 = (nfse_nacional_NFSe_v1_02.TCNFSe)serializer.Deserialize(ms2);

				// The switch compares enum member names, so the result depends on the generated
				// names Item1 to Item3; a value with any other name falls into default and is sent
				// as "2".
				var optSN = (nfse_v1.infNFSe.DPS.infDPS.prest.regTrib.opSimpNac).ToString();
				string simplesnacional = "";
				// An optant, MEI or ME/EPP, is OptanteSimplesNacional "1"; any other value is "2".
				switch (optSN)
				{
					case "Item1":   // Não optante
						simplesnacional = "2";
						break;
					case "Item2":   // Optante MEI
					case "Item3":  // Optante ME/EPP
						simplesnacional = "1";
						break;
					default:
						simplesnacional = "2";
						break;
				}


				// Drops the first three characters of the note Id and keeps the next fifty as the
				// verification code, so a 53-character Id yields its last 50 characters; an Id
				// shorter than 53 characters throws ArgumentOutOfRangeException.
				string codigoVerificacao = nfse_v1.infNFSe.Id.Substring(3, 50);

				// Built by string concatenation, so the field values go in unescaped. dhProc fills
				// both DataEmissao elements and Competencia, Tipo and Status are fixed at 1, and
				// the note XML is placed unchanged inside CDATA instead of being escaped.
				resposta = "<ConsultarLoteRpsResposta " +
			 "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
			 "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" " +
			 "xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
			 "<Situacao>4</Situacao>" +
			 "<ListaNfse>" +
			 "<CompNfse>" +
			 "<Nfse>" +
			 "<InfNfse>" +
			 "<Numero>" + nfse_v1.infNFSe.nNFSe + "</Numero>" +
			 "<CodigoVerificacao>" + codigoVerificacao + "</CodigoVerificacao>" +
			 "<DataEmissao>" + nfse_v1.infNFSe.dhProc + "</DataEmissao>" +
			 "<DeclaracaoPrestacaoServico>" +
			 "<InfDeclaracaoPrestacaoServico>" +
			 "<Rps>" +
			 "<IdentificacaoRps>" +
				 "<Numero>" + nfse_v1.infNFSe.DPS.infDPS.nDPS + "</Numero>" +
				 "<Serie>" + nfse_v1.infNFSe.DPS.infDPS.serie + "</Serie>" +
				 "<Tipo>1</Tipo>" +
			 "</IdentificacaoRps>" +
			 "<DataEmissao>" + nfse_v1.infNFSe.dhProc + "</DataEmissao>" +
			 "<Status>1</Status>" +
			 "</Rps>" +
			 "<Competencia>" + nfse_v1.infNFSe.dhProc + "</Competencia>" +
			 "<OptanteSimplesNacional>" + simplesnacional + "</OptanteSimplesNacional>" +
			 "</InfDeclaracaoPrestacaoServico>" +
			 "</DeclaracaoPrestacaoServico>" +
			 "<NfseXml><![CDATA[" + resposta + "]]></NfseXml>" +
			 "</InfNfse>" +
			 "</Nfse>" +
			 "</CompNfse>" +
			 "</ListaNfse>" +
			 "</ConsultarLoteRpsResposta>";


			} 
			else
			{
				// The "&" is replaced first so the entities added afterwards are not escaped
				// again: "a<b&c" becomes "a&lt;b&amp;c", whereas replacing "&" last would turn
				// "&lt;" into "&amp;lt;".
				resposta =
						"<ConsultarLoteRpsResposta " +
						"xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
						"xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" " +
						"xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						"<Situacao>3</Situacao>" +
						"<ListaMensagemRetorno>" +
						"<MensagemRetorno>" +
						"<Codigo>E99</Codigo>" +
						"<Mensagem>" + resposta.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</Mensagem>" +
						"</MensagemRetorno>" +
						"</ListaMensagemRetorno>" +
						"</ConsultarLoteRpsResposta>";
			}

			// Reached by both the note reply and the E99 reply; the processing reply has already
			// returned.
			Log.WriteLine("RESPOSTA \n" + resposta);
		}

		/// <summary>
		/// Takes the access key for one RPS from a local file instead of asking the service for it,
		/// then fetches the note by that key. The reply is ConsultarNfseRpsResposta with the note
		/// summary and XML, or an E99 message when no key was found or the service answer lacks the
		/// payload field. Unlike BeltaroConsultarLoteRps, there is no processing check and no key
		/// file is written.
		/// </summary>
		public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_nacional_rtc BeltaroConsultarNfseRps " + VERSAO);

			string chaveAcesso = "";
			// The key file name is document.number.series, with trailing spaces cut from number
			// and series only: document D, number "15  " and series "A" give controle/D.15.A.
			string id = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero.TrimEnd() + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie.TrimEnd();
			string pasta = "controle";
			Log.WriteLine("Diretorio Completo = " + Path.Combine(pasta, id));
			try
			{
				// A missing or unreadable file is logged. chaveAcesso then stays "", and no GET is
				// made: the answer is an E99 message.
				StreamReader sr = new StreamReader(CaminhoDentroDaPasta(pasta, Path.Combine(pasta, id)));
				// Trim drops a trailing newline in the file, which would otherwise become part of
				// the URL path.
				chaveAcesso = sr.ReadToEnd().Trim();
				sr.Close();
				Log.WriteLine("Chave acesso = " + chaveAcesso);
			}

			catch (Exception e)
			{
				Log.WriteLine(e.Message);
			}

			// Exactly one "/" is guaranteed before the key. Unlike BeltaroConsultarLoteRps,
			// repeated trailing slashes are left as they are.
			if (!url.EndsWith("/"))
			{
				url = url + "/";
			}
			url = url + chaveAcesso;

			// The token is looked up even when no key was found. Here only TransmiteGET uses it,
			// so a blank token throws only when a key exists.
			string token = Funcoes.FunGenericas.BuscaChaveConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);

			// A missing key skips the request and stores a plain message. That message lacks the
			// payload field name, so it goes to the E99 branch and appears escaped in Mensagem.
			resposta = chaveAcesso == "" ? "Chave de acesso não encontrada em " + Path.Combine(pasta, id) : TransmiteGET(url, certificado, token);
			Log.WriteLine("RESPOSTA TRANSMITE \n" + resposta);

			// Goes straight from the JSON to Base64 decoding and gzip decompression; an invalid
			// payload throws out of this method, for example FormatException from Base64 decoding,
			// instead of producing a reply.
			if (resposta.Contains("nfseXmlGZipB64"))
			{
				Modelo.ChaveAcesso objeto;
				DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Modelo.ChaveAcesso));
				MemoryStream ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(resposta));
				objeto = (Modelo.ChaveAcesso)deserializer.ReadObject(ms);
				byte[] compressed = Convert.FromBase64String(objeto.getNfseXmlGZipB64());
				resposta = Unzip(compressed);

				Log.WriteLine("nota: \n" + resposta);
				Stream ms2 = new MemoryStream(512000);
				byte[] data = System.Text.Encoding.UTF8.GetBytes(resposta);
				ms2.Write(data, 0, data.Length);
				ms2.Seek(0, SeekOrigin.Begin);
				// Uses the same TCNFSe model and Seek-before-Deserialize step as
				// BeltaroConsultarLoteRps; keeping the two queries in step takes a change in both
				// places.
				var serializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_nacional_NFSe_v1_02.TCNFSe));
				nfse_nacional_NFSe_v1_02.TCNFSe nfse_v1 = (nfse_nacional_NFSe_v1_02.TCNFSe)serializer.Deserialize(ms2);

				var optSN = (nfse_v1.infNFSe.DPS.infDPS.prest.regTrib.opSimpNac).ToString();
				string simplesnacional = "";
				switch (optSN)
				{
					case "Item1":   // Não optante
						simplesnacional = "2";
						break;
					case "Item2":   // Optante MEI
					case "Item3":  // Optante ME/EPP
						simplesnacional = "1";
						break;
					default:
						simplesnacional = "2";
						break;
				}

				// Requires an Id of at least 53 characters, the same as in
				// BeltaroConsultarLoteRps.
				string codigoVerificacao = nfse_v1.infNFSe.Id.Substring(3, 50);

				// Carries the same note summary as the lot query, but the root is
				// ConsultarNfseRpsResposta, there is no Situacao, and CompNfse sits directly under
				// the root instead of inside ListaNfse.
				resposta = "<ConsultarNfseRpsResposta " +
					"xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
					"xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" " +
					"xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
					"<CompNfse>" +
					"<Nfse>" +
					"<InfNfse>" +
					"<Numero>" + nfse_v1.infNFSe.nNFSe + "</Numero>" +
					"<CodigoVerificacao>" + codigoVerificacao + "</CodigoVerificacao>" +
					"<DataEmissao>" + nfse_v1.infNFSe.dhProc + "</DataEmissao>" +
					"<DeclaracaoPrestacaoServico>" +
					"<InfDeclaracaoPrestacaoServico>" +
					"<Rps>" +
					"<IdentificacaoRps>" +
						"<Numero>" + nfse_v1.infNFSe.DPS.infDPS.nDPS + "</Numero>" +
						"<Serie>" + nfse_v1.infNFSe.DPS.infDPS.serie + "</Serie>" +
						"<Tipo>1</Tipo>" +
					"</IdentificacaoRps>" +
					"<DataEmissao>" + nfse_v1.infNFSe.dhProc + "</DataEmissao>" +
					"<Status>1</Status>" +
					"</Rps>" +
					"<Competencia>" + nfse_v1.infNFSe.dhProc + "</Competencia>" +
					"<OptanteSimplesNacional>" + simplesnacional + "</OptanteSimplesNacional>" +
					"</InfDeclaracaoPrestacaoServico>" +
					"</DeclaracaoPrestacaoServico>" +
					"<NfseXml><![CDATA[" + resposta + "]]></NfseXml>" +
					"</InfNfse>" +
					"</Nfse>" +
					"</CompNfse>" +
					"</ConsultarNfseRpsResposta>";
			}
			else
			{
				// Unlike the lot E99 reply, this one has no Situacao and adds a Correcao element
				// that points to the integrator log.
				resposta =
					"<ConsultarNfseRpsResposta " +
					"xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
					"xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" " +
					"xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
					"<ListaMensagemRetorno>" +
					"<MensagemRetorno>" +
					"<Codigo>E99</Codigo>" +
					"<Mensagem>" + resposta.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</Mensagem>" +
					"<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
					"</MensagemRetorno>" +
					"</ListaMensagemRetorno>" +
					"</ConsultarNfseRpsResposta>";
			}

			Log.WriteLine("RESPOSTA \n" + resposta);
		}
		/// <summary>
		/// Makes no request and returns whatever Rotinas.OperacaoNaoImplementada gives for the
		/// operation name.
		/// </summary>
		public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_nacional_rtc BeltaroConsultarNfse " + VERSAO);


			resposta = Rotinas.OperacaoNaoImplementada("BeltaroConsultarNfse");
		}
		private string ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado)
		{
			return "";
		}
		#endregion
		#region cancelamento
		/// <summary>
		/// Builds one national DPS from the single RPS in orig; envio supplies the provider
		/// complement data, the environment and the key for configurator lookups. More than one RPS
		/// throws, and an empty list returns a DPS holding only versao and the empty value objects.
		/// The DPS Id file is written right after the Id is built, before the checks that throw for
		/// a missing NBS code or an ISS rate of zero or less, so a failed conversion still leaves
		/// that file behind.
		/// </summary>
		public nfse_nacional_DPS_v1_02.TCDPS ConverteEnviarLoteRpsEnvio_DPS(BeltaroEnviarLoteRpsEnvio envio, EnviarLoteRpsEnvio orig)
		{
			// Looked up once per call by the lot CPF/CNPJ; the value "sim", in any letter case,
			// suppresses the provider's municipal registration below.
			string NaoEnviarInscricaoMunicipalPrestador = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "naoEnviarInscricaoMunicipalPrestador");

			// trib and totTrib are created here, but the ISS section replaces trib with a new
			// object and the totals section builds totTrib again, so these first instances do not
			// reach the result.
			nfse_nacional_DPS_v1_02.TCDPS dps_nacional = new nfse_nacional_DPS_v1_02.TCDPS();
			dps_nacional.infDPS = new nfse_nacional_DPS_v1_02.TCInfDPS();
			dps_nacional.infDPS.valores = new nfse_nacional_DPS_v1_02.TCInfoValores();
			dps_nacional.infDPS.valores.trib = new nfse_nacional_DPS_v1_02.TCInfoTributacao();
			dps_nacional.infDPS.valores.trib.totTrib = new nfse_nacional_DPS_v1_02.TCTribTotal();

			dps_nacional.versao = VERSAO_DPS_ATUAL;

			// This is the offset of the machine clock at conversion time, such as "-03:00", and it
			// is appended to the RPS emission time. It is not recalculated for the RPS date, so an
			// RPS from a period with another offset still gets the current one.
			string formatoFuso = DateTime.Now.ToString("zzz");

			if (orig.LoteRps.ListaRps.Length > 1)
			{
				throw new Exception("Envio de DPS suporta apenas 1 RPS por lote.");
			}

			for (int iNumeroRps = 0; iNumeroRps < orig.LoteRps.ListaRps.Length; iNumeroRps++)
			{
				nfsetipos.tcInfRps rps = orig.LoteRps.ListaRps[iNumeroRps].InfDeclaracaoPrestacaoServico.Rps;
				nfsetipos.tcInfDeclaracaoPrestacaoServico declaracao = orig.LoteRps.ListaRps[iNumeroRps].InfDeclaracaoPrestacaoServico;

				#region ID DECLARACAO DE SERVIÇO
				//A estrutura do ID da tag Id da tag DPS é a seguinte:
				//DPS + Cod IBCNAC + TipoInscricaoFederal + InscricaoFederal + Série + Numero

				//setando o codigo do municipio do prestador
				int codigoMunicipio = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
				// The municipality comes from the provider address and is zero-padded to seven
				// digits for the Id, so 123 becomes "0000123". It can differ from cLocEmi, which
				// comes from the service municipality.
				string cMun = codigoMunicipio.ToString().PadLeft(7, '0');
				//defindo o tipo de inscricao federal do prestador
				string tipoInscricaoFederal = "";
				string prestadorCpfCnpj = orig.LoteRps.ListaRps[iNumeroRps].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
				string inscricaoFederal = "";
				// Both branches pad the document to 14 digits, and only the type digit differs:
				// "1" for an 11-digit CPF and "2" for any other length. A CPF "12345678901"
				// therefore enters the Id as "00012345678901".
				if (prestadorCpfCnpj.Length == 11)
				{
					tipoInscricaoFederal = "1";
					inscricaoFederal = prestadorCpfCnpj.PadLeft(14, '0');
				}
				else
				{
					tipoInscricaoFederal = "2";
					inscricaoFederal = prestadorCpfCnpj.PadLeft(14, '0');
				}
				int x;
				string serie;
				// A series that does not parse as Int32 is replaced by "00001", and a numeric one
				// is left-padded to five digits, so "7" gives "00007". PadLeft never truncates, so
				// "123456" stays six characters and lengthens the Id. The DPS serie field later
				// drops the leading zeros again, turning "00007" into "7".
				if (!Int32.TryParse(rps.IdentificacaoRps.Serie, out x))
				{
					serie = "00001";
				}
				else
				{
					serie = rps.IdentificacaoRps.Serie.PadLeft(5, '0');
				}
				// The number is padded to 15 digits, so "42" becomes thirteen zeros followed by
				// "42". The Id is then "DPS" plus 7 + 1 + 14 + 5 + 15 characters, 45 in all for
				// inputs within those widths.
				string numeroRps = rps.IdentificacaoRps.Numero.PadLeft(15, '0');
				dps_nacional.infDPS.Id = "DPS" + cMun + tipoInscricaoFederal + inscricaoFederal + serie + numeroRps;

				// Stores the Id under lotes/<provider document>/<number.series.type> using the raw
				// number and series, not the padded ones; SelecionaChaveDPS reads the same path
				// back.
				SalvaArquivoConsultaRps_ChaveDPS(dps_nacional.infDPS.Id, declaracao.Prestador.CpfCnpj.Item, rps.IdentificacaoRps);

				#endregion

				#region INFO DPS

				//Ambiente Gerador da DPS
				dps_nacional.infDPS.tpAmb = (envio.Ambiente == "p") ? nfse_nacional_DPS_v1_02.TSTipoAmbiente.Item1 : nfse_nacional_DPS_v1_02.TSTipoAmbiente.Item2;

				// Data e hora de geração do DPS
				dps_nacional.infDPS.dhEmi = (orig.LoteRps.ListaRps[iNumeroRps].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss")) + formatoFuso;

				//Versão do aplicativo que gerou o DPS
				dps_nacional.infDPS.verAplic = "1";

				//Serie do DPS, pode-se ainda omitir os zeros a esquerda, ex: 00001 = 1
				dps_nacional.infDPS.serie = serie.TrimStart('0');

				//Número do DPS
				dps_nacional.infDPS.nDPS = rps.IdentificacaoRps.Numero;

				//Competência da DPS aaaa-mm-dd
				dps_nacional.infDPS.dCompet = orig.LoteRps.ListaRps[iNumeroRps].InfDeclaracaoPrestacaoServico.Competencia.ToString("yyyy-MM-dd");

				//Emitente do DPS:
				// 1 Prestador
				// 2 Tomador
				// 3 Intermediario
				dps_nacional.infDPS.tpEmit = nfse_nacional_DPS_v1_02.TSEmitenteDPS.Item1;

				//Código de Município da emissão da NFS-e Municipio em que a NFS-e sera emitida
				dps_nacional.infDPS.cLocEmi = (orig.LoteRps.ListaRps[iNumeroRps].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio).ToString();

				#endregion
				#region SUBSTITUIÇÂO NFSe
				// Substitution data is sent only when the RPS names a replaced RPS. Each of the
				// three fields is read from the RPS complement first and, when that is empty, from
				// the configurator default for the lot CPF/CNPJ; only the configurator value is
				// trimmed and uppercased.
				if (declaracao.Rps.RpsSubstituido != null)
				{
					dps_nacional.infDPS.subst = new nfse_nacional_DPS_v1_02.TCSubstituicao();
					dps_nacional.infDPS.subst.chSubstda = null;
					dps_nacional.infDPS.subst.xMotivo = null;

					// nfSubstituida
					string nfSubstituida = FunGenericas.BuscaCampoComplementoRps(envio, "chNFSubstituida", rps.IdentificacaoRps.Numero, rps.IdentificacaoRps.Serie, rps.IdentificacaoRps.Tipo);
					if (String.IsNullOrEmpty(nfSubstituida)) nfSubstituida = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "chNFSubstituida").Trim().ToUpper();
					if (!String.IsNullOrEmpty(nfSubstituida)) dps_nacional.infDPS.subst.chSubstda = nfSubstituida;

					// Motivo
					// 01 - Desenquadramento de NFS-e do Simples Nacional
					// 02 - Enquadramento de NFS-e no Simples Nacional
					// 03 - Inclusão do Imposto Devido na Operação
					// 04 - Reenquadramento de Empresa Contratada no Regime do MEI
					// 05 - Correção de Erro na Emissão
					// 99 - Outros
					string cMotivo = FunGenericas.BuscaCampoComplementoRps(envio, "codMotivoSubst", rps.IdentificacaoRps.Numero, rps.IdentificacaoRps.Serie, rps.IdentificacaoRps.Tipo);
					if (String.IsNullOrEmpty(cMotivo)) cMotivo = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "codMotivoSubst").Trim().ToUpper();
					if (!String.IsNullOrEmpty(cMotivo))
					{
						// The match is exact on "1" to "5", so "01" matches no case and is sent as
						// Item99, the same as any unknown code. When no value is found, cMotivo is
						// not assigned here.
						switch (cMotivo)
						{
							case "1": dps_nacional.infDPS.subst.cMotivo = nfse_nacional_DPS_v1_02.TSCodJustSubst.Item01; break;
							case "2": dps_nacional.infDPS.subst.cMotivo = nfse_nacional_DPS_v1_02.TSCodJustSubst.Item02; break;
							case "3": dps_nacional.infDPS.subst.cMotivo = nfse_nacional_DPS_v1_02.TSCodJustSubst.Item03; break;
							case "4": dps_nacional.infDPS.subst.cMotivo = nfse_nacional_DPS_v1_02.TSCodJustSubst.Item04; break;
							case "5": dps_nacional.infDPS.subst.cMotivo = nfse_nacional_DPS_v1_02.TSCodJustSubst.Item05; break;
							default: dps_nacional.infDPS.subst.cMotivo = nfse_nacional_DPS_v1_02.TSCodJustSubst.Item99; break;
						}
					}

					// Outros Motivo
					string outroMotivo = FunGenericas.BuscaCampoComplementoRps(envio, "motivoSubst", rps.IdentificacaoRps.Numero, rps.IdentificacaoRps.Serie, rps.IdentificacaoRps.Tipo);
					if (String.IsNullOrEmpty(outroMotivo)) outroMotivo = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "motivoSubst").Trim().ToUpper();
					if (!String.IsNullOrEmpty(outroMotivo)) dps_nacional.infDPS.subst.xMotivo = outroMotivo;

				}

				#endregion
				#region PRESTADOR

				// Both branches set the document, its CPF/CNPJ choice and the municipal
				// registration. Name, e-mail, phone and the national address from the lot
				// complement are filled only in the branch for an emitter other than the provider.
				if (dps_nacional.infDPS.tpEmit.ToString().Equals("Item1"))
				{
					dps_nacional.infDPS.prest = new nfse_nacional_DPS_v1_02.TCInfoPrestador();
					dps_nacional.infDPS.prest.Item = declaracao.Prestador.CpfCnpj.Item;
					dps_nacional.infDPS.prest.ItemElementName = (declaracao.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF)
						? nfse_nacional_DPS_v1_02.ItemChoiceType.CPF
						: nfse_nacional_DPS_v1_02.ItemChoiceType.CNPJ;
					dps_nacional.infDPS.prest.CAEPF = null;

					dps_nacional.infDPS.prest.IM = NaoEnviarInscricaoMunicipalPrestador.Equals("sim", StringComparison.OrdinalIgnoreCase)
					? null
					: declaracao.Prestador.InscricaoMunicipal;
					dps_nacional.infDPS.prest.xNome = null;
					dps_nacional.infDPS.prest.email = null;
					dps_nacional.infDPS.prest.fone = null;
					dps_nacional.infDPS.prest.end = null;
				}
				else
				{
					dps_nacional.infDPS.prest = new nfse_nacional_DPS_v1_02.TCInfoPrestador();
					dps_nacional.infDPS.prest.Item = declaracao.Prestador.CpfCnpj.Item;
					dps_nacional.infDPS.prest.ItemElementName = (declaracao.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF)
						? nfse_nacional_DPS_v1_02.ItemChoiceType.CPF
						: nfse_nacional_DPS_v1_02.ItemChoiceType.CNPJ;
					dps_nacional.infDPS.prest.CAEPF = null;

					dps_nacional.infDPS.prest.IM = NaoEnviarInscricaoMunicipalPrestador.Equals("sim", StringComparison.OrdinalIgnoreCase)
					? null
					: declaracao.Prestador.InscricaoMunicipal;
					dps_nacional.infDPS.prest.xNome = envio.ComplementoLote.DadosPrestador.RazaoSocial;
					dps_nacional.infDPS.prest.email = envio.ComplementoLote.DadosPrestador.Contato.Email;
					dps_nacional.infDPS.prest.fone = envio.ComplementoLote.DadosPrestador.Contato.Telefone;

					dps_nacional.infDPS.prest.end = new nfse_nacional_DPS_v1_02.TCEndereco();
					dps_nacional.infDPS.prest.end.xLgr = envio.ComplementoLote.DadosPrestador.Endereco.Endereco;
					dps_nacional.infDPS.prest.end.nro = envio.ComplementoLote.DadosPrestador.Endereco.Numero;
					dps_nacional.infDPS.prest.end.xCpl = envio.ComplementoLote.DadosPrestador.Endereco.Complemento;
					dps_nacional.infDPS.prest.end.xBairro = envio.ComplementoLote.DadosPrestador.Endereco.Bairro;

					nfse_nacional_DPS_v1_02.TCEnderNac enderecoNac = new nfse_nacional_DPS_v1_02.TCEnderNac();
					enderecoNac.cMun = (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio).ToString();
					enderecoNac.CEP = envio.ComplementoLote.DadosPrestador.Endereco.Cep;
					dps_nacional.infDPS.prest.end.Item = enderecoNac;
				}

				// opcaoSN records the Simples choice for the totals section at the end: 1 for a
				// non-optant, 2 for MEI and 3 for ME/EPP. OptanteSimplesNacional 2 means
				// non-optant; otherwise RegimeEspecialTributacao 5 gives MEI and every other
				// regime, 6 included, gives ME/EPP, so an optant with regime 0 becomes ME/EPP with
				// opcaoSN 3.
				dps_nacional.infDPS.prest.regTrib = new nfse_nacional_DPS_v1_02.TCRegTrib();
				dps_nacional.infDPS.prest.regTrib.regApTribSNSpecified = false;
				sbyte opcaoSN = 0;
				if (declaracao.OptanteSimplesNacional == 2)
				{

					dps_nacional.infDPS.prest.regTrib.opSimpNac = nfse_nacional_DPS_v1_02.TSOpSimpNac.NaoOptante;
					opcaoSN = 1;
				}
				else
				{
					switch (declaracao.RegimeEspecialTributacao)
					{
						case 5:
							dps_nacional.infDPS.prest.regTrib.opSimpNac = nfse_nacional_DPS_v1_02.TSOpSimpNac.OptanteMEI;
							opcaoSN = 2;
							break;
						case 6:
							dps_nacional.infDPS.prest.regTrib.opSimpNac = nfse_nacional_DPS_v1_02.TSOpSimpNac.OptanteMEEPP;
							opcaoSN = 3;
							break;
						default:
							dps_nacional.infDPS.prest.regTrib.opSimpNac = nfse_nacional_DPS_v1_02.TSOpSimpNac.OptanteMEEPP;
							opcaoSN = 3;
							break;
					}
				}
				// regApTribSN is emitted only for ME/EPP. Its Specified flag stays false for
				// non-optants and MEI, and XmlSerializer omits a member whose Specified flag is
				// false, even though a value is assigned below in every case.
				if (opcaoSN == 3) dps_nacional.infDPS.prest.regTrib.regApTribSNSpecified = true;

				// A configurator value of "1" to "3" picks the regime; anything else, blank
				// included, falls back to Item1.
				string regApTribSN = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "regApTribSN").Trim().ToUpper();
				switch (regApTribSN)
				{
					case "1": dps_nacional.infDPS.prest.regTrib.regApTribSN = nfse_nacional_DPS_v1_02.TSRegimeApuracaoSimpNac.Item1; break;
					case "2": dps_nacional.infDPS.prest.regTrib.regApTribSN = nfse_nacional_DPS_v1_02.TSRegimeApuracaoSimpNac.Item2; break;
					case "3": dps_nacional.infDPS.prest.regTrib.regApTribSN = nfse_nacional_DPS_v1_02.TSRegimeApuracaoSimpNac.Item3; break;
					default: dps_nacional.infDPS.prest.regTrib.regApTribSN = nfse_nacional_DPS_v1_02.TSRegimeApuracaoSimpNac.Item1; break;
				}

				// This is not an identity mapping: regime 1 is sent as Item3, 2 as Item2, 3 as
				// Item6 and 4 as Item1, while 0, 5, 6 and any unlisted value send Item0.
				switch (declaracao.RegimeEspecialTributacao)
				{
					case 0:
						dps_nacional.infDPS.prest.regTrib.regEspTrib = nfse_nacional_DPS_v1_02.TSRegEspTrib.Item0;// { Nenhum
						break;
					case 1:
						dps_nacional.infDPS.prest.regTrib.regEspTrib = nfse_nacional_DPS_v1_02.TSRegEspTrib.Item3;//Nacional 
						break;
					case 2:
						dps_nacional.infDPS.prest.regTrib.regEspTrib = nfse_nacional_DPS_v1_02.TSRegEspTrib.Item2; //Cooperativa
						break;
					case 3:
						dps_nacional.infDPS.prest.regTrib.regEspTrib = nfse_nacional_DPS_v1_02.TSRegEspTrib.Item6;//Construção Civil
						break;
					case 4:
						dps_nacional.infDPS.prest.regTrib.regEspTrib = nfse_nacional_DPS_v1_02.TSRegEspTrib.Item1; //Marcado como Nulo não existe no municipio de RIO
						break;
					case 5: // Microempreendedor Individual 
						dps_nacional.infDPS.prest.regTrib.regEspTrib = nfse_nacional_DPS_v1_02.TSRegEspTrib.Item0;
						break;
					case 6: // Microempreendedor Individual 
						dps_nacional.infDPS.prest.regTrib.regEspTrib = nfse_nacional_DPS_v1_02.TSRegEspTrib.Item0;
						break;
					default:
						dps_nacional.infDPS.prest.regTrib.regEspTrib = nfse_nacional_DPS_v1_02.TSRegEspTrib.Item0;
						break;
				}

				#endregion
				#region TOMADOR
				// The tomador's CpfCnpj, Contato and Endereco are dereferenced without null
				// checks, so an RPS lacking any of them throws NullReferenceException here. CAEPF
				// follows the same complement-then-configurator lookup used for substitution.
				dps_nacional.infDPS.toma = new nfse_nacional_DPS_v1_02.TCInfoPessoa();
				dps_nacional.infDPS.toma.Item = declaracao.Tomador.IdentificacaoTomador.CpfCnpj.Item;
				dps_nacional.infDPS.toma.ItemElementName = (declaracao.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF)
					? nfse_nacional_DPS_v1_02.ItemChoiceType1.CPF
					: nfse_nacional_DPS_v1_02.ItemChoiceType1.CNPJ;
				string tomador_CAEPF = FunGenericas.BuscaCampoComplementoRps(envio, "CAEPF_Tomador", rps.IdentificacaoRps.Numero, rps.IdentificacaoRps.Serie, rps.IdentificacaoRps.Tipo);
				if (String.IsNullOrEmpty(tomador_CAEPF)) tomador_CAEPF = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "CAEPF_Tomador").Trim().ToUpper();
				if (!String.IsNullOrEmpty(tomador_CAEPF)) dps_nacional.infDPS.toma.CAEPF = tomador_CAEPF;
				dps_nacional.infDPS.toma.IM = declaracao.Tomador.IdentificacaoTomador.InscricaoMunicipal;
				dps_nacional.infDPS.toma.xNome = declaracao.Tomador.RazaoSocial;
				dps_nacional.infDPS.toma.email = declaracao.Tomador.Contato.Email;
				dps_nacional.infDPS.toma.fone = declaracao.Tomador.Contato.Telefone;

				// This empty address is replaced for a domestic tomador but kept for a foreign
				// one, where only its Item is set, so street, number and district stay null for an
				// address abroad.
				dps_nacional.infDPS.toma.end = new nfse_nacional_DPS_v1_02.TCEndereco();

				// The comparison is case-sensitive: only the state code "EX" selects the foreign
				// branch, so "ex" is treated as a domestic address.
				if (!declaracao.Tomador.Endereco.Uf.Equals("EX"))
				{
					dps_nacional.infDPS.toma.end = new nfse_nacional_DPS_v1_02.TCEndereco()
					{
						xLgr = declaracao.Tomador.Endereco.Endereco,
						nro = declaracao.Tomador.Endereco.Numero,
						xCpl = declaracao.Tomador.Endereco.Complemento,
						xBairro = declaracao.Tomador.Endereco.Bairro
					};

					nfse_nacional_DPS_v1_02.TCEnderNac enderecoNac2 = new nfse_nacional_DPS_v1_02.TCEnderNac();
					enderecoNac2.cMun = declaracao.Tomador.Endereco.CodigoMunicipio.ToString();
					enderecoNac2.CEP = declaracao.Tomador.Endereco.Cep;

					dps_nacional.infDPS.toma.end.Item = enderecoNac2;
				}

				else
				{

					// A foreign address carries the country code and the fixed text "EXTERIOR" for
					// city and region. The postal code also defaults to "EXTERIOR" unless an
					// endPostExterior value is found, which is then trimmed and uppercased.
					var enderecoExt2 = new nfse_nacional_DPS_v1_02.TCEnderExt();
					enderecoExt2.cPais = declaracao.Tomador.Endereco.CodigoPais.ToString();
					enderecoExt2.cEndPost = "EXTERIOR";
					enderecoExt2.xCidade = "EXTERIOR";
					enderecoExt2.xEstProvReg = "EXTERIOR";

					// complemento: endpost
					string endpost = FunGenericas.BuscaCampoComplementoRps(envio, "endPostExterior", rps.IdentificacaoRps.Numero, rps.IdentificacaoRps.Serie, rps.IdentificacaoRps.Tipo);
					if (String.IsNullOrEmpty(endpost)) endpost = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "endPostExterior");
					if (!String.IsNullOrEmpty(endpost)) enderecoExt2.cEndPost = endpost.Trim().ToUpper();

					dps_nacional.infDPS.toma.end.Item = enderecoExt2;


				}
				// Only the document, municipal registration and name of the intermediary are sent;
				// its address object exists with every field null.
				if (declaracao.Intermediario != null)
				{
					dps_nacional.infDPS.interm = new nfse_nacional_DPS_v1_02.TCInfoPessoa();
					dps_nacional.infDPS.interm.Item = declaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item;
					dps_nacional.infDPS.interm.ItemElementName = (declaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF)
						? nfse_nacional_DPS_v1_02.ItemChoiceType1.CPF
						: nfse_nacional_DPS_v1_02.ItemChoiceType1.CNPJ;
					dps_nacional.infDPS.interm.CAEPF = null;
					dps_nacional.infDPS.interm.IM = declaracao.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal;
					dps_nacional.infDPS.interm.xNome = declaracao.Intermediario.RazaoSocial;
					dps_nacional.infDPS.interm.end = new nfse_nacional_DPS_v1_02.TCEndereco();
					dps_nacional.infDPS.interm.end.xLgr = null;
					dps_nacional.infDPS.interm.end.nro = null;
					dps_nacional.infDPS.interm.end.xCpl = null;
					dps_nacional.infDPS.interm.end.xBairro = null;
					dps_nacional.infDPS.interm.fone = null;
					dps_nacional.infDPS.interm.email = null;
				}
				#endregion
				#region SERVIÇO

				dps_nacional.infDPS.serv = new nfse_nacional_DPS_v1_02.TCServ();

				dps_nacional.infDPS.serv.locPrest = new nfse_nacional_DPS_v1_02.TCLocPrest();
				// The place of service comes from Servico.CodigoMunicipio, the same source as
				// cLocEmi, not from the provider address used in the Id.
				dps_nacional.infDPS.serv.locPrest.cLocPrestacao = (declaracao.Servico.CodigoMunicipio).ToString();

				dps_nacional.infDPS.serv.cServ = new nfse_nacional_DPS_v1_02.TCCServ();
					string itemListaServico = declaracao.Servico.ItemListaServico; 
				if (!string.IsNullOrEmpty(itemListaServico))
				{
					// Dots are removed and zeros are padded on the right to six characters, so
					// "1.05" gives "105000" and "14.01" gives "140100". A longer code is not
					// truncated, and an empty item leaves cTribNac unset.
					dps_nacional.infDPS.serv.cServ.cTribNac = itemListaServico.Replace(".", "").PadRight(6, '0');
				}
					// The description is cut to its first 2000 characters, and a shorter one is
					// sent whole; a null Discriminacao throws NullReferenceException.
					dps_nacional.infDPS.serv.cServ.xDescServ = declaracao.Servico.Discriminacao.Substring(0, Math.Min(2000, declaracao.Servico.Discriminacao.Length));

						string cNbs = declaracao.Servico.CodigoNbs;
						// A missing or blank NBS code stops the conversion with an exception,
						// after the DPS Id file has already been written.
						if (string.IsNullOrWhiteSpace(cNbs))
						{
							throw new Exception("Código NBS é obrigatório para emissão da NFSe.");
						}
						dps_nacional.infDPS.serv.cServ.cNBS = cNbs;

				string cIntContrib = declaracao.Servico.CodigoTributacaoMunicipio;
				if (!string.IsNullOrEmpty(cIntContrib))
				{
					// The municipal tax code loses its dots but, unlike cTribNac, gets no padding,
					// so "01.02" becomes "0102".
					dps_nacional.infDPS.serv.cServ.cIntContrib = cIntContrib.Replace(".", "");
				}
					dps_nacional.infDPS.serv.comExt = null;


				dps_nacional.infDPS.serv.lsadppu = null;
				dps_nacional.infDPS.serv.obra = null;
				dps_nacional.infDPS.serv.atvEvento = null;
				dps_nacional.infDPS.serv.explRod = null;
				dps_nacional.infDPS.serv.infoCompl = null;

				#endregion
				#region VALORES
				dps_nacional.infDPS.valores.vServPrest = new nfse_nacional_DPS_v1_02.TCVServPrest();

				// vReceb is left null for a DPS issued by the provider and otherwise repeats the
				// service value.
				if (dps_nacional.infDPS.tpEmit.ToString().Equals("Item1"))
				{
					dps_nacional.infDPS.valores.vServPrest.vReceb = null;
				}
				else
				{
					dps_nacional.infDPS.valores.vServPrest.vReceb = (declaracao.Servico.Valores.ValorServicos).ToString().Replace(",", ".");
				}
					// Decimal ToString uses the current culture, so Replace turns a decimal comma
					// into a point and 1234,5 becomes "1234.5". No fixed scale is applied, so 100m
					// gives "100" and 100.50m gives "100.50", unlike the "#0.00" totals.
					dps_nacional.infDPS.valores.vServPrest.vServ = (declaracao.Servico.Valores.ValorServicos).ToString().Replace(",", ".");

					// The discount group is created when either discount is positive, and each
					// value inside stays null unless its own discount is positive.
					if ((declaracao.Servico.Valores.DescontoIncondicionado > 0) || (declaracao.Servico.Valores.DescontoCondicionado > 0))
					{
						dps_nacional.infDPS.valores.vDescCondIncond = new nfse_nacional_DPS_v1_02.TCVDescCondIncond();
						dps_nacional.infDPS.valores.vDescCondIncond.vDescIncond = declaracao.Servico.Valores.DescontoIncondicionado > 0 ? (declaracao.Servico.Valores.DescontoIncondicionado).ToString().Replace(",", ".") : null;
						dps_nacional.infDPS.valores.vDescCondIncond.vDescCond = (declaracao.Servico.Valores.DescontoCondicionado) > 0 ? (declaracao.Servico.Valores.DescontoCondicionado).ToString().Replace(",", ".") : null;
					}

					dps_nacional.infDPS.valores.vDedRed = null;
					//Alterado em função das deduções agora prevista no manual DPS
					if (dps_nacional.infDPS.valores.trib != null)
					{
						// The test holds because trib was created at the start. trib is therefore
						// rebuilt here with a new tribMun, the totTrib created at the start is
						// dropped, and the totals are set again at the end of the loop.
						dps_nacional.infDPS.valores.trib = new nfse_nacional_DPS_v1_02.TCInfoTributacao();
						dps_nacional.infDPS.valores.trib.tribMun = new nfse_nacional_DPS_v1_02.TCTribMunicipal();
					}

					// ExigibilidadeISS maps 1 to Item1, 2 and 3 to Item4, 4 to Item3 and 5 to
					// Item2; 6, 7 and any other value leave tribISSQN unassigned.
					switch (declaracao.Servico.ExigibilidadeISS)
					{
						case 1: dps_nacional.infDPS.valores.trib.tribMun.tribISSQN = nfse_nacional_DPS_v1_02.TSTribISSQN.Item1;
							break;
						case 2: dps_nacional.infDPS.valores.trib.tribMun.tribISSQN = nfse_nacional_DPS_v1_02.TSTribISSQN.Item4;
							break;
						case 3: dps_nacional.infDPS.valores.trib.tribMun.tribISSQN = nfse_nacional_DPS_v1_02.TSTribISSQN.Item4;
							break;
						case 4: dps_nacional.infDPS.valores.trib.tribMun.tribISSQN = nfse_nacional_DPS_v1_02.TSTribISSQN.Item3;
							break;
						case 5: dps_nacional.infDPS.valores.trib.tribMun.tribISSQN = nfse_nacional_DPS_v1_02.TSTribISSQN.Item2;
							break;
					}

					dps_nacional.infDPS.valores.trib.tribMun.BM = null;

					// IssRetido values 1 to 3 map to Item1 to Item3 by the same number; other
					// values leave tpRetISSQN unassigned.
					switch (declaracao.Servico.IssRetido)
					{
						case 1: dps_nacional.infDPS.valores.trib.tribMun.tpRetISSQN = nfse_nacional_DPS_v1_02.TSTipoRetISSQN.Item1;
							break;
						case 2: dps_nacional.infDPS.valores.trib.tribMun.tpRetISSQN = nfse_nacional_DPS_v1_02.TSTipoRetISSQN.Item2;
							break;
						case 3: dps_nacional.infDPS.valores.trib.tribMun.tpRetISSQN = nfse_nacional_DPS_v1_02.TSTipoRetISSQN.Item3;
							break;
					}
					// The ISS rate must be positive for every exigibility, immune and suspended
					// cases included, or the conversion throws. "0.##" with the invariant culture
					// gives a point decimal and at most two places, so 5 becomes "5" and 2.5
					// becomes "2.5".
					if (declaracao.Servico != null && declaracao.Servico.Valores != null && declaracao.Servico.Valores.Aliquota > 0)
					{
						dps_nacional.infDPS.valores.trib.tribMun.pAliq = (declaracao.Servico.Valores.Aliquota).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
					}
					else
					{
						throw new Exception("Alíquota do ISS não informada para o município (pAliq).");
					}

					// exigSusp is created only for exigibility 6 or 7. The block after this
					// repeats the same test to fill it, so the two conditions must stay equal, or
					// setting exigSusp.nProcesso would meet a null object.
					dps_nacional.infDPS.valores.trib.tribMun.tpImunidadeSpecified = false;
					if (declaracao.Servico.ExigibilidadeISS == 6 || declaracao.Servico.ExigibilidadeISS == 7) //NÃO INCIDÊNCIA OU IMUNE
					{
						dps_nacional.infDPS.valores.trib.tribMun.tpImunidadeSpecified = true;
						dps_nacional.infDPS.valores.trib.tribMun.exigSusp = new nfse_nacional_DPS_v1_02.TCExigSuspensa();
					}

					// exigsusp
					if (declaracao.Servico.ExigibilidadeISS == 6 || declaracao.Servico.ExigibilidadeISS == 7) //NÃO INCIDÊNCIA OU IMUNE
					{
						// tpImunidade
						//Beltaro_NFSeTomador4 - Exigibilidade do ISS 6 ‘Exigibilidade ISS suspensa por decisão judicial’
						//Beltaro_NFSeTomador5 - Exigibilidade do ISS 7 - ‘Exigibilidade ISS suspensa por processo administrativo.’
						//Beltaro_NFSeTomador3 - Tipo de Imunidade 1  texto Imunidade recíproca
						//Beltaro_NFSeTomador3 - Tipo de Imunidade 2  texto Imunidade Templos de qualquer culto
						//Beltaro_NFSeTomador3 - Tipo de Imunidade 3  texto Imunidade Partidos políticos, inclusive suas fundações entidades sindicais dos trabalhadores
						//Beltaro_NFSeTomador3 - Tipo de Imunidade 4  texto Imunidade Instituições de educação e de assistência social
						//Beltaro_NFSeTomador3 - Tipo de Imunidade 5  texto Não incidência - ME/EPP optante pelo SN, no caso de prestação de serviços, a não incidência está vinculada ao reg. de apuração do tributos federais e municipal pelo SN.


						dps_nacional.infDPS.valores.trib.tribMun.tpImunidadeSpecified = true;

						// Uses the same complement-then-configurator lookup. Only "0" to "5" are
						// recognised, and anything else sends Item0; when neither source has a
						// value, tpImunidade is not assigned although tpImunidadeSpecified is
						// already true.
						string tpImunidade = FunGenericas.BuscaCampoComplementoRps(envio, "tpImunidadeISS", rps.IdentificacaoRps.Numero, rps.IdentificacaoRps.Serie, rps.IdentificacaoRps.Tipo);
						if (String.IsNullOrEmpty(tpImunidade)) tpImunidade = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "tpImunidadeISS").Trim().ToUpper();
						if (!String.IsNullOrEmpty(tpImunidade))
						{
							switch (tpImunidade)
							{
								case "0": dps_nacional.infDPS.valores.trib.tribMun.tpImunidade = nfse_nacional_DPS_v1_02.TSTipoImunidadeISSQN.Item0; break;
								case "1": dps_nacional.infDPS.valores.trib.tribMun.tpImunidade = nfse_nacional_DPS_v1_02.TSTipoImunidadeISSQN.Item1; break; //Imunidade recíproca
								case "2": dps_nacional.infDPS.valores.trib.tribMun.tpImunidade = nfse_nacional_DPS_v1_02.TSTipoImunidadeISSQN.Item2; break; //Imunidade Templos de qualquer culto
								case "3": dps_nacional.infDPS.valores.trib.tribMun.tpImunidade = nfse_nacional_DPS_v1_02.TSTipoImunidadeISSQN.Item3; break; //Imunidade Partidos políticos, inclusive suas fundações entidades sindicais dos trabalhadore
								case "4": dps_nacional.infDPS.valores.trib.tribMun.tpImunidade = nfse_nacional_DPS_v1_02.TSTipoImunidadeISSQN.Item4; break; //Imunidade Instituições de educação e de assistência
								case "5": dps_nacional.infDPS.valores.trib.tribMun.tpImunidade = nfse_nacional_DPS_v1_02.TSTipoImunidadeISSQN.Item5; break;
								default:
									dps_nacional.infDPS.valores.trib.tribMun.tpImunidade = nfse_nacional_DPS_v1_02.TSTipoImunidadeISSQN.Item0;
									break;
							}
						}

						dps_nacional.infDPS.valores.trib.tribMun.exigSusp.nProcesso = null;
						string nProcesso = FunGenericas.BuscaCampoComplementoRps(envio, "nProcesso", rps.IdentificacaoRps.Numero, rps.IdentificacaoRps.Serie, rps.IdentificacaoRps.Tipo);
						if (String.IsNullOrEmpty(nProcesso)) nProcesso = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "nProcesso").Trim().ToUpper();
						if (!String.IsNullOrEmpty(nProcesso)) dps_nacional.infDPS.valores.trib.tribMun.exigSusp.nProcesso = nProcesso;
						// Exigibility 6 sends suspension type Item1 and 7 sends Item2, matching
						// the two codes that created exigSusp.
						switch (declaracao.Servico.ExigibilidadeISS)
						{
							//ISSQN exigível/Exigibilidade ISS suspensa por decisão judicial
							case 6: dps_nacional.infDPS.valores.trib.tribMun.exigSusp.tpSusp = nfse_nacional_DPS_v1_02.TSOpExigSuspensa.Item1; break;
							//ISSQN exigível/Exigibilidade ISS suspensa por processo administrativo.
							case 7: dps_nacional.infDPS.valores.trib.tribMun.exigSusp.tpSusp = nfse_nacional_DPS_v1_02.TSOpExigSuspensa.Item2; break;
						}
					}

					//InfoTribFed
					dps_nacional.infDPS.valores.trib.tribFed = new nfse_nacional_DPS_v1_02.TCTribFederal();
				// The federal retentions INSS, IR and CSLL are sent only when positive and use the
				// same culture-to-point conversion as vServ; the tribFed object itself is created
				// in every case.
				if (declaracao.Servico.Valores.ValorInss > 0) { dps_nacional.infDPS.valores.trib.tribFed.vRetCP = (declaracao.Servico.Valores.ValorInss).ToString().Replace(",", "."); }
				if (declaracao.Servico.Valores.ValorIr > 0) { dps_nacional.infDPS.valores.trib.tribFed.vRetIRRF = (declaracao.Servico.Valores.ValorIr).ToString().Replace(",", "."); }
				if (declaracao.Servico.Valores.ValorCsll > 0) { dps_nacional.infDPS.valores.trib.tribFed.vRetCSLL = (declaracao.Servico.Valores.ValorCsll).ToString().Replace(",", "."); }

				#endregion
				#region IBSCBS

				// Code strings become enum members by prefixing "Item", so finNFSe "0" parses as
				// "Item0". Enum.Parse throws ArgumentException for a code with no such member,
				// which stops the conversion; an empty code leaves the member unassigned.
				if (declaracao.IBSCBS != null)
				{
					dps_nacional.infDPS.IBSCBS = new nfse_nacional_DPS_v1_02.TCRTCInfoIBSCBS();

					// finNFSe
					if (!String.IsNullOrEmpty(declaracao.IBSCBS.finNFSe))
					{
						dps_nacional.infDPS.IBSCBS.finNFSe = (nfse_nacional_DPS_v1_02.TSRTCFinNFSe)Enum.Parse(typeof(nfse_nacional_DPS_v1_02.TSRTCFinNFSe), "Item" + declaracao.IBSCBS.finNFSe);
					}

					// indFinal
					if (!String.IsNullOrEmpty(declaracao.IBSCBS.indFinal))
					{
						dps_nacional.infDPS.IBSCBS.indFinal = (nfse_nacional_DPS_v1_02.TSRTCIndFinal)Enum.Parse(typeof(nfse_nacional_DPS_v1_02.TSRTCIndFinal), "Item" + declaracao.IBSCBS.indFinal);
					}

					// cIndOp
					dps_nacional.infDPS.IBSCBS.cIndOp = declaracao.IBSCBS.cIndOp;

					// tpOper
					if (!String.IsNullOrEmpty(declaracao.IBSCBS.tpOper))
					{
						// tpOper and tpEnteGov set their Specified flags so that XmlSerializer
						// writes them; finNFSe, indFinal and indDest have no such flag set here.
						dps_nacional.infDPS.IBSCBS.tpOper = (nfse_nacional_DPS_v1_02.TSRTCTpOper)Enum.Parse(typeof(nfse_nacional_DPS_v1_02.TSRTCTpOper), "Item" + declaracao.IBSCBS.tpOper);
						dps_nacional.infDPS.IBSCBS.tpOperSpecified = true;
					}

					// gRefNFSe
					if (
						(declaracao.IBSCBS.gRefNFSe != null) &&
						(declaracao.IBSCBS.gRefNFSe.refNFSe != null)
					)
					{
						// refNFSe is turned into an array with ToArray, so an empty list gives an
						// empty array rather than null.
						dps_nacional.infDPS.IBSCBS.gRefNFSe = declaracao.IBSCBS.gRefNFSe.refNFSe.ToArray();
					}

					// tpEnteGov
					if (!String.IsNullOrEmpty(declaracao.IBSCBS.tpEnteGov))
					{
						dps_nacional.infDPS.IBSCBS.tpEnteGov = (nfse_nacional_DPS_v1_02.TSRTCTpEnteGov)Enum.Parse(typeof(nfse_nacional_DPS_v1_02.TSRTCTpEnteGov), "Item" + declaracao.IBSCBS.tpEnteGov);
						dps_nacional.infDPS.IBSCBS.tpEnteGovSpecified = true;
					}

					// indDest
					if (!String.IsNullOrEmpty(declaracao.IBSCBS.indDest))
					{
						dps_nacional.infDPS.IBSCBS.indDest = (nfse_nacional_DPS_v1_02.TSRTCIndDest)Enum.Parse(typeof(nfse_nacional_DPS_v1_02.TSRTCIndDest), "Item" + declaracao.IBSCBS.indDest);
					}
				}

				// The dest, imovel and valores blocks repeat the IBSCBS null test, so they run
				// only after the block above has created infDPS.IBSCBS and never meet a null
				// target.
				if (
					(declaracao.IBSCBS != null) &&
					(declaracao.IBSCBS.dest != null)
				)
				{
					dps_nacional.infDPS.IBSCBS.dest = new nfse_nacional_DPS_v1_02.TCRTCInfoDest();
					dps_nacional.infDPS.IBSCBS.dest.Item = declaracao.IBSCBS.dest.Item;
					dps_nacional.infDPS.IBSCBS.dest.xNome = declaracao.IBSCBS.dest.xNome;
					if (declaracao.IBSCBS.dest.end != null)
					{
						dps_nacional.infDPS.IBSCBS.dest.end = new nfse_nacional_DPS_v1_02.TCEndereco()
						{
							xLgr = declaracao.IBSCBS.dest.end.xLgr,
							nro = declaracao.IBSCBS.dest.end.nro,
							xCpl = declaracao.IBSCBS.dest.end.xCpl,
							xBairro = declaracao.IBSCBS.dest.end.xBairro
						};
						// Item1 in the choice means a foreign address and any other value a
						// national one; the cast throws InvalidCastException if Item holds the
						// other type.
						if (declaracao.IBSCBS.dest.end.ItemElementName == nfsetipos.tcEndChoice.Item1)
						{
							nfsetipos.tcEndExt ext = (nfsetipos.tcEndExt)declaracao.IBSCBS.dest.end.Item;
							dps_nacional.infDPS.IBSCBS.dest.end.Item = new nfse_nacional_DPS_v1_02.TCEnderExt()
							{
								cPais = ext.cPais,
								cEndPost = ext.cEndPost,
								xCidade = ext.xCidade,
								xEstProvReg = ext.xEstProvReg
							};
						}
						else
						{
							nfsetipos.tcEndNac nac = (nfsetipos.tcEndNac)declaracao.IBSCBS.dest.end.Item;
							dps_nacional.infDPS.IBSCBS.dest.end.Item = new nfse_nacional_DPS_v1_02.TCEnderNac()
							{
								cMun = nac.cMun,
								CEP = nac.CEP
							};
						}
					}
					dps_nacional.infDPS.IBSCBS.dest.fone = declaracao.IBSCBS.dest.fone;
					dps_nacional.infDPS.IBSCBS.dest.email = declaracao.IBSCBS.dest.email;
				}

				if (
					(declaracao.IBSCBS != null) &&
					(declaracao.IBSCBS.imovel != null)
				)
				{
					dps_nacional.infDPS.IBSCBS.imovel = new nfse_nacional_DPS_v1_02.TCRTCInfoImovel();
					dps_nacional.infDPS.IBSCBS.imovel.inscImobFisc = declaracao.IBSCBS.imovel.inscImobFisc;
				}

				if (
					(declaracao.IBSCBS != null) &&
					(declaracao.IBSCBS.valores != null)
				)
				{
					dps_nacional.infDPS.IBSCBS.valores = new nfse_nacional_DPS_v1_02.TCRTCInfoValoresIBSCBS();
					// Each source document becomes one TCRTCListaDoc, in order. Its Item is chosen
					// by ItemElementName among the three known kinds, and a kind not listed leaves
					// Item null; fornec is dereferenced without a check.
					if (declaracao.IBSCBS.valores.gReeRepRes != null && declaracao.IBSCBS.valores.gReeRepRes.documentos != null)
					{
						List<nfse_nacional_DPS_v1_02.TCRTCListaDoc> documentos = new List<nfse_nacional_DPS_v1_02.TCRTCListaDoc>();
						foreach (nfsetipos.tcDocumentos d in declaracao.IBSCBS.valores.gReeRepRes.documentos)
						{
							nfse_nacional_DPS_v1_02.TCRTCListaDoc doc = new nfse_nacional_DPS_v1_02.TCRTCListaDoc();
							if (d.ItemElementName == nfsetipos.tcDocumentosChoiceType.DFeNacional)
							{
								nfsetipos.tcDFeNacional dfe = (nfsetipos.tcDFeNacional)d.Item;
								doc.Item = new nfse_nacional_DPS_v1_02.TCRTCListaDocDFe()
								{
									tipoChaveDFe = (nfse_nacional_DPS_v1_02.TSRTCTipoChaveDFe)Enum.Parse(typeof(nfse_nacional_DPS_v1_02.TSRTCTipoChaveDFe), "Item" + dfe.tipoChaveDFe),
									xTipoChaveDFe = dfe.xTipoChaveDFe,
									chaveDFe = dfe.chaveDFe
								};
							}
							else if (d.ItemElementName == nfsetipos.tcDocumentosChoiceType.docFiscalOutro)
							{
								nfsetipos.tcDocFiscalOutro docFiscalOutro = (nfsetipos.tcDocFiscalOutro)d.Item;
								doc.Item = new nfse_nacional_DPS_v1_02.TCRTCListaDocFiscalOutro()
								{
									cMunDocFiscal = docFiscalOutro.cMunDocFiscal,
									nDocFiscal = docFiscalOutro.nDocFiscal,
									xDocFiscal = docFiscalOutro.xDocFiscal
								};
							}
							else if (d.ItemElementName == nfsetipos.tcDocumentosChoiceType.docOutro)
							{
								nfsetipos.tcDocOutro docOutro = (nfsetipos.tcDocOutro)d.Item;
								doc.Item = new nfse_nacional_DPS_v1_02.TCRTCListaDocOutro()
								{
									nDoc = docOutro.nDoc,
									xDoc = docOutro.xDoc
								};
							}
							doc.fornec = new nfse_nacional_DPS_v1_02.TCRTCListaDocFornec()
							{
								Item = d.fornec.Item,
								xNome = d.fornec.xNome
							};
							doc.dtEmiDoc = d.dtEmiDoc;
							doc.dtCompDoc = d.dtCompDoc;
							// tpReeRepRes follows the "Item" + code rule and throws for an unknown
							// code. The amount uses two fixed decimals with the invariant culture,
							// so 150 becomes "150.00".
							doc.tpReeRepRes = (nfse_nacional_DPS_v1_02.TSRTCTpReeRepRes)Enum.Parse(typeof(nfse_nacional_DPS_v1_02.TSRTCTpReeRepRes), "Item" + d.tpReeRepRes);
							doc.xTpReeRepRes = d.xTpReeRepRes;
							doc.vlrReeRepRes = d.vlrReeRepRes.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
							documentos.Add(doc);
						}
						dps_nacional.infDPS.IBSCBS.valores.gReeRepRes = documentos.ToArray();
					}

					// The tax group is built only when gIBSCBS exists. gTribRegular and gDif are
					// copied only when present, and the gDif percentages use "F2", so 1.5 becomes
					// "1.50".
					if (
						(declaracao.IBSCBS.valores.trib != null)
						&& (declaracao.IBSCBS.valores.trib.gIBSCBS != null)
					)
					{
						nfsetipos.tcTrib trib = declaracao.IBSCBS.valores.trib;
						dps_nacional.infDPS.IBSCBS.valores.trib = new nfse_nacional_DPS_v1_02.TCRTCInfoTributosIBSCBS()
						{
							gIBSCBS = new nfse_nacional_DPS_v1_02.TCRTCInfoTributosSitClas()
							{
								CST = trib.gIBSCBS.CST,
								cClassTrib = trib.gIBSCBS.cClassTrib,
								cCredPres = trib.gIBSCBS.cCredPres,
								gTribRegular =
									trib.gIBSCBS.gTribRegular != null ?
									new nfse_nacional_DPS_v1_02.TCRTCInfoTributosTribRegular()
									{
										CSTReg = trib.gIBSCBS.gTribRegular.CSTReg,
										cClassTribReg = trib.gIBSCBS.gTribRegular.cClassTribReg
									} :
									null,
								gDif =
									trib.gIBSCBS.gDif != null ?
									new nfse_nacional_DPS_v1_02.TCRTCInfoTributosDif()
									{
										pDifUF = trib.gIBSCBS.gDif.pDifUF.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
										pDifMun = trib.gIBSCBS.gDif.pDifMun.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
										pDifCBS = trib.gIBSCBS.gDif.pDifCBS.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
									} :
									null
							}
						};
					}
				}

				// PIS/COFINS / PISCOFINS
				decimal valorPis;
				decimal valorCofins;
				// These rates drive only the calculated branch. The rate strings actually sent,
				// "0.65" and "3.00", are fixed separately and do not follow a change to these
				// values.
				decimal percentualPis = 0.65m;
				decimal percentualCofins = 3.00m;

				// The PIS/COFINS group appears only when at least one of the declared values is
				// positive; with both at zero nothing is sent, even with calculaPisCofins enabled.
				if (declaracao.Servico.Valores.ValorPis > 0 || declaracao.Servico.Valores.ValorCofins > 0)
				{
					dps_nacional.infDPS.valores.trib.tribFed.piscofins = new nfse_nacional_DPS_v1_02.TCTribOutrosPisCofins();

					string cst = orig.LoteRps.ListaRps[iNumeroRps].InfDeclaracaoPrestacaoServico.Servico.CST;
					// The CST must be the two-character text "00" to "09"; any other value,
					// including "1" without the leading zero, is sent as Item01.
					switch (cst)
					{
						case "00": dps_nacional.infDPS.valores.trib.tribFed.piscofins.CST = nfse_nacional_DPS_v1_02.TSTipoCST.Item00; break;
						case "01": dps_nacional.infDPS.valores.trib.tribFed.piscofins.CST = nfse_nacional_DPS_v1_02.TSTipoCST.Item01; break;
						case "02": dps_nacional.infDPS.valores.trib.tribFed.piscofins.CST = nfse_nacional_DPS_v1_02.TSTipoCST.Item02; break;
						case "03": dps_nacional.infDPS.valores.trib.tribFed.piscofins.CST = nfse_nacional_DPS_v1_02.TSTipoCST.Item03; break;
						case "04": dps_nacional.infDPS.valores.trib.tribFed.piscofins.CST = nfse_nacional_DPS_v1_02.TSTipoCST.Item04; break;
						case "05": dps_nacional.infDPS.valores.trib.tribFed.piscofins.CST = nfse_nacional_DPS_v1_02.TSTipoCST.Item05; break;
						case "06": dps_nacional.infDPS.valores.trib.tribFed.piscofins.CST = nfse_nacional_DPS_v1_02.TSTipoCST.Item06; break;
						case "07": dps_nacional.infDPS.valores.trib.tribFed.piscofins.CST = nfse_nacional_DPS_v1_02.TSTipoCST.Item07; break;
						case "08": dps_nacional.infDPS.valores.trib.tribFed.piscofins.CST = nfse_nacional_DPS_v1_02.TSTipoCST.Item08; break;
						case "09": dps_nacional.infDPS.valores.trib.tribFed.piscofins.CST = nfse_nacional_DPS_v1_02.TSTipoCST.Item09; break;
						default: dps_nacional.infDPS.valores.trib.tribFed.piscofins.CST = nfse_nacional_DPS_v1_02.TSTipoCST.Item01; break; // "Tributação do PIS/COFINS"; break;
					}

					//Tipo de Retenção do PIS/COFINS: 1-Retido; 2-Não Retido
					//Será considerado como correto 1, isto é a Fonte que está recolhendo o PIS/COFINS
					dps_nacional.infDPS.valores.trib.tribFed.piscofins.tpRetPisCofins =
						nfse_nacional_DPS_v1_02.TSTipoRetPISCofins.Item1; // "Retenção do PIS/COFINS";
						// Whenever the group is sent, tpRetPisCofins is Item1 with its Specified
						// flag set, regardless of the retention data in the RPS.
						dps_nacional.infDPS.valores.trib.tribFed.piscofins.tpRetPisCofinsSpecified = true;

					// With "sim", the values are computed from the service value instead of taken
					// from the RPS: 1000 gives vPis 1000 × 0.65 / 100 = "6.50" and vCofins 1000 ×
					// 3.00 / 100 = "30.00". vBCPisCofins is assigned twice with the same value.
					if (FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "calculaPisCofins").Equals("sim", StringComparison.OrdinalIgnoreCase))
					{
						dps_nacional.infDPS.valores.trib.tribFed.piscofins.vBCPisCofins = (declaracao.Servico.Valores.ValorServicos).ToString().Replace(",", ".");
						dps_nacional.infDPS.valores.trib.tribFed.piscofins.pAliqPis = "0.65"; //O Percentual de Pis é fixo em 0.65 %;
						valorPis = ((declaracao.Servico.Valores.ValorServicos) * percentualPis) / 100;
						// Two decimals without a group separator, as vTotTrib: 1200 gives "1200.00".
						dps_nacional.infDPS.valores.trib.tribFed.piscofins.vPis = valorPis.ToString("#0.00").Replace(",", ".");

						// "ValorCOFINS do Serviço - deduções";
						dps_nacional.infDPS.valores.trib.tribFed.piscofins.vBCPisCofins = (declaracao.Servico.Valores.ValorServicos).ToString().Replace(",", ".");
						dps_nacional.infDPS.valores.trib.tribFed.piscofins.pAliqCofins = "3.00"; //O Percentual de Cofins é fixo em 3.00 %
						valorCofins = ((declaracao.Servico.Valores.ValorServicos) * percentualCofins) / 100;
						dps_nacional.infDPS.valores.trib.tribFed.piscofins.vCofins = valorCofins.ToString("#0.00").Replace(",", ".");

					}
					else
					{
						// Without calculation, the declared ValorPis and ValorCofins are sent with
						// only the comma replaced, so their scale follows the decimal values; the
						// rate strings stay fixed.
						dps_nacional.infDPS.valores.trib.tribFed.piscofins.vBCPisCofins = (declaracao.Servico.Valores.ValorServicos).ToString().Replace(",", ".");
						dps_nacional.infDPS.valores.trib.tribFed.piscofins.pAliqPis = "0.65"; //O Percentual de Pis é fixo em 0.65 %;
						dps_nacional.infDPS.valores.trib.tribFed.piscofins.vPis = (declaracao.Servico.Valores.ValorPis).ToString().Replace(",", "."); // "ValorPIS do Serviço - deduções";

						dps_nacional.infDPS.valores.trib.tribFed.piscofins.vBCPisCofins = (declaracao.Servico.Valores.ValorServicos).ToString().Replace(",", ".");
						dps_nacional.infDPS.valores.trib.tribFed.piscofins.pAliqCofins = "3.00"; //O Percentual de Cofins é fixo em 3.00 %
						dps_nacional.infDPS.valores.trib.tribFed.piscofins.vCofins = (declaracao.Servico.Valores.ValorCofins).ToString().Replace(",", ".");
					}

				}
				#endregion

				// opcaoSN from the provider section chooses the form: MEI and ME/EPP (2 or 3) send
				// monetary totals, while a non-optant (1) sends the indicator Item0.
				dps_nacional.infDPS.valores.trib.totTrib = new nfse_nacional_DPS_v1_02.TCTribTotal();
				if (opcaoSN == 2 || opcaoSN == 3)
				{
					nfse_nacional_DPS_v1_02.TCTribTotalMonet totalTributosMonetarios = new nfse_nacional_DPS_v1_02.TCTribTotalMonet();
					// This sums the declared federal values, not the computed PIS/COFINS: PIS
					// 6.50, COFINS 30, INSS 0, IR 15 and CSLL 10 give "61.50". The state total is
					// fixed at "0.00", and the municipal total is ValorIss.
					totalTributosMonetarios.vTotTribFed = (declaracao.Servico.Valores.ValorPis + declaracao.Servico.Valores.ValorCofins + declaracao.Servico.Valores.ValorInss + declaracao.Servico.Valores.ValorIr + declaracao.Servico.Valores.ValorCsll).ToString("#0.00").Replace(",", ".");
					totalTributosMonetarios.vTotTribEst = "0.00";
					totalTributosMonetarios.vTotTribMun = (declaracao.Servico.Valores.ValorIss).ToString("#0.00").Replace(",", ".");
					dps_nacional.infDPS.valores.trib.totTrib.Item = totalTributosMonetarios;
				}
				else
				{
					nfse_nacional_DPS_v1_02.TSTipoIndTotTrib indicadorTotalAproximado = nfse_nacional_DPS_v1_02.TSTipoIndTotTrib.Item0;
					//0, Bem. Alíquotas-valores zerados ou não informados, pois a informação não é gerada pelo sistema emissor.
					dps_nacional.infDPS.valores.trib.totTrib.Item = indicadorTotalAproximado;
				}
			}
			// Returned after at most one pass of the loop, since longer lists were rejected before
			// it.
			return dps_nacional;
		}
		/// <summary>
		/// Uppercases the input, so "sp" gives SP. Any code outside the switch returns TO, which
		/// the reverse method turns into "TO", so such codes do not round-trip; a null uf throws
		/// NullReferenceException.
		/// </summary>
		private nfse_nacional_NFSe_v1_02.TSUF selecionaTuf_NFSe(string uf)
		{
			switch (uf.ToUpper())
			{
				case "AC": return nfse_nacional_NFSe_v1_02.TSUF.AC;
				case "AM": return nfse_nacional_NFSe_v1_02.TSUF.AM;
				case "AP": return nfse_nacional_NFSe_v1_02.TSUF.AP;
				case "BA": return nfse_nacional_NFSe_v1_02.TSUF.BA;
				case "CE": return nfse_nacional_NFSe_v1_02.TSUF.CE;
				case "DF": return nfse_nacional_NFSe_v1_02.TSUF.DF;
				case "ES": return nfse_nacional_NFSe_v1_02.TSUF.ES;
				case "GO": return nfse_nacional_NFSe_v1_02.TSUF.GO;
				case "MA": return nfse_nacional_NFSe_v1_02.TSUF.MA;
				case "MG": return nfse_nacional_NFSe_v1_02.TSUF.MG;
				case "MS": return nfse_nacional_NFSe_v1_02.TSUF.MS;
				case "MT": return nfse_nacional_NFSe_v1_02.TSUF.MT;
				case "PA": return nfse_nacional_NFSe_v1_02.TSUF.PA;
				case "PB": return nfse_nacional_NFSe_v1_02.TSUF.PB;
				case "PE": return nfse_nacional_NFSe_v1_02.TSUF.PE;
				case "PI": return nfse_nacional_NFSe_v1_02.TSUF.PI;
				case "PR": return nfse_nacional_NFSe_v1_02.TSUF.PR;
				case "RJ": return nfse_nacional_NFSe_v1_02.TSUF.RJ;
				case "RN": return nfse_nacional_NFSe_v1_02.TSUF.RN;
				case "RO": return nfse_nacional_NFSe_v1_02.TSUF.RO;
				case "RR": return nfse_nacional_NFSe_v1_02.TSUF.RR;
				case "RS": return nfse_nacional_NFSe_v1_02.TSUF.RS;
				case "SC": return nfse_nacional_NFSe_v1_02.TSUF.SC;
				case "SE": return nfse_nacional_NFSe_v1_02.TSUF.SE;
				case "SP": return nfse_nacional_NFSe_v1_02.TSUF.SP;
				case "TO": return nfse_nacional_NFSe_v1_02.TSUF.TO;
				default: return nfse_nacional_NFSe_v1_02.TSUF.TO;
			}
		}
		/// <summary>
		/// Reverse of the method above; an enum value outside the switch gives an empty string.
		/// </summary>
		private string selecionaTuf_NFSe(nfse_nacional_NFSe_v1_02.TSUF tsUf)
		{
			switch (tsUf)
			{
				case nfse_nacional_NFSe_v1_02.TSUF.AC: return "AC";
				case nfse_nacional_NFSe_v1_02.TSUF.AM: return "AM";
				case nfse_nacional_NFSe_v1_02.TSUF.AP: return "AP";
				case nfse_nacional_NFSe_v1_02.TSUF.BA: return "BA";
				case nfse_nacional_NFSe_v1_02.TSUF.CE: return "CE";
				case nfse_nacional_NFSe_v1_02.TSUF.DF: return "DF";
				case nfse_nacional_NFSe_v1_02.TSUF.ES: return "ES";
				case nfse_nacional_NFSe_v1_02.TSUF.GO: return "GO";
				case nfse_nacional_NFSe_v1_02.TSUF.MA: return "MA";
				case nfse_nacional_NFSe_v1_02.TSUF.MG: return "MG";
				case nfse_nacional_NFSe_v1_02.TSUF.MS: return "MS";
				case nfse_nacional_NFSe_v1_02.TSUF.MT: return "MT";
				case nfse_nacional_NFSe_v1_02.TSUF.PA: return "PA";
				case nfse_nacional_NFSe_v1_02.TSUF.PB: return "PB";
				case nfse_nacional_NFSe_v1_02.TSUF.PE: return "PE";
				case nfse_nacional_NFSe_v1_02.TSUF.PI: return "PI";
				case nfse_nacional_NFSe_v1_02.TSUF.PR: return "PR";
				case nfse_nacional_NFSe_v1_02.TSUF.RJ: return "RJ";
				case nfse_nacional_NFSe_v1_02.TSUF.RN: return "RN";
				case nfse_nacional_NFSe_v1_02.TSUF.RO: return "RO";
				case nfse_nacional_NFSe_v1_02.TSUF.RR: return "RR";
				case nfse_nacional_NFSe_v1_02.TSUF.RS: return "RS";
				case nfse_nacional_NFSe_v1_02.TSUF.SC: return "SC";
				case nfse_nacional_NFSe_v1_02.TSUF.SE: return "SE";
				case nfse_nacional_NFSe_v1_02.TSUF.SP: return "SP";
				case nfse_nacional_NFSe_v1_02.TSUF.TO: return "TO";
				default: return "";
			}
		}
		#endregion
		/// <summary>
		/// Builds a cancellation request event for the note with access key chave and returns it
		/// unsent. Both timestamps are the current local time with its offset. The ids append
		/// "101101" and the sequence "001" to the key, so key K gives "EVTK101101001" and
		/// "PREK101101001". CodigoCancelamento 1 gives reason Item1 with "1 - Erro na Emissão";
		/// every other code gives Item2 with "2 - Serviço não Prestado".
		/// </summary>
		public nfse_nacional_eventos_v1_02.TCEvento ConverteCancelarNfseEnvioV100(BeltaroCancelarNfseEnvio orig, string chave)
		{
			//2025-10-15T16:09:51
			string data = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
			nfse_nacional_eventos_v1_02.TCEvento evento = new nfse_nacional_eventos_v1_02.TCEvento();
			evento.infEvento = new nfse_nacional_eventos_v1_02.TCInfEvento();
			evento.infEvento.pedRegEvento = new nfse_nacional_eventos_v1_02.TCPedRegEvt();
			evento.infEvento.pedRegEvento.infPedReg = new nfse_nacional_eventos_v1_02.TCInfPedReg();

			evento.versao = VERSAO_DPS_ATUAL;

			evento.infEvento.ambGer = nfse_nacional_eventos_v1_02.TSAmbGeradorEvt.Item2;
			evento.infEvento.verAplic = "1.00";
			evento.infEvento.nSeqEvento = "001";
			evento.infEvento.dhProc = data;
			evento.infEvento.pedRegEvento.versao = VERSAO_DPS_ATUAL;
			// Ambiente "p" in any letter case selects Item1, unlike the DPS converter, which
			// compares with lowercase "p" only; ambGer above is fixed at Item2 whatever the
			// environment.
			evento.infEvento.pedRegEvento.infPedReg.tpAmb = (orig.Ambiente.Equals("p", StringComparison.OrdinalIgnoreCase)) ? nfse_nacional_eventos_v1_02.TSTipoAmbiente.Item1 : nfse_nacional_eventos_v1_02.TSTipoAmbiente.Item2;
			evento.infEvento.nDFe = "0";
			evento.infEvento.Id = "EVT" + chave + "101101" + evento.infEvento.nSeqEvento;
			evento.infEvento.pedRegEvento.infPedReg.Id = "PRE" + chave + "101101001";
			evento.infEvento.pedRegEvento.infPedReg.chNFSe = chave;
			evento.infEvento.pedRegEvento.infPedReg.nPedRegEvento = "001";

			nfsetipos.tcCpfCnpj cnpj = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj;
			evento.infEvento.pedRegEvento.infPedReg.Item = cnpj.Item;
			evento.infEvento.pedRegEvento.infPedReg.ItemElementName = (cnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF)
				? nfse_nacional_eventos_v1_02.ItemChoiceType.CPF
				: nfse_nacional_eventos_v1_02.ItemChoiceType.CNPJ;
			evento.infEvento.pedRegEvento.infPedReg.dhEvento = data;
			evento.infEvento.pedRegEvento.infPedReg.verAplic = "1.00";

			// The reason code and text come from the same test on CodigoCancelamento, so they
			// always agree.
			nfse_nacional_eventos_v1_02.TE101101 informacao = new nfse_nacional_eventos_v1_02.TE101101()
			{
				xDesc = nfse_nacional_eventos_v1_02.TE101101XDesc.CancelamentodeNFSe,
				cMotivo = (orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento == 1) ? nfse_nacional_eventos_v1_02.TSCodJustCanc.Item1 : nfse_nacional_eventos_v1_02.TSCodJustCanc.Item2,
				xMotivo =
					(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento == 1)
						? "1 - Erro na Emissão" : "2 - Serviço não Prestado"
			};

			evento.infEvento.pedRegEvento.infPedReg.Item1 = informacao;

			return evento;
		}

		/// <summary>
		/// Builds the same event as ConverteCancelarNfseEnvioV100, except that the ids carry no
		/// sequence suffix ("EVT" + key + "101101" and "PRE" + key + "101101") and nPedRegEvento is
		/// not set.
		/// </summary>
		public nfse_nacional_eventos_v1_02.TCEvento ConverteCancelarNfseEnvioV101(BeltaroCancelarNfseEnvio orig, string chave)
		{
			//2025-10-15T16:09:51
			string data = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
			nfse_nacional_eventos_v1_02.TCEvento evento = new nfse_nacional_eventos_v1_02.TCEvento();
			evento.infEvento = new nfse_nacional_eventos_v1_02.TCInfEvento();
			evento.infEvento.pedRegEvento = new nfse_nacional_eventos_v1_02.TCPedRegEvt();
			evento.infEvento.pedRegEvento.infPedReg = new nfse_nacional_eventos_v1_02.TCInfPedReg();

			evento.versao = VERSAO_DPS_ATUAL;

			evento.infEvento.ambGer = nfse_nacional_eventos_v1_02.TSAmbGeradorEvt.Item2;
			evento.infEvento.verAplic = "1.00";
			evento.infEvento.nSeqEvento = "001";
			evento.infEvento.dhProc = data;
			evento.infEvento.pedRegEvento.versao = VERSAO_DPS_ATUAL;
			evento.infEvento.pedRegEvento.infPedReg.tpAmb = (orig.Ambiente.Equals("p", StringComparison.OrdinalIgnoreCase)) ? nfse_nacional_eventos_v1_02.TSTipoAmbiente.Item1 : nfse_nacional_eventos_v1_02.TSTipoAmbiente.Item2;
			evento.infEvento.nDFe = "0";
			evento.infEvento.Id = "EVT" + chave + "101101"; // SEGUNDO TS = 102
			evento.infEvento.pedRegEvento.infPedReg.Id = "PRE" + chave + "101101"; // SEGUNDO TS = 102
			evento.infEvento.pedRegEvento.infPedReg.chNFSe = chave;
			nfsetipos.tcCpfCnpj cnpj = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj;
			evento.infEvento.pedRegEvento.infPedReg.Item = cnpj.Item;
			evento.infEvento.pedRegEvento.infPedReg.ItemElementName = (cnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF)
				? nfse_nacional_eventos_v1_02.ItemChoiceType.CPF
				: nfse_nacional_eventos_v1_02.ItemChoiceType.CNPJ;
			evento.infEvento.pedRegEvento.infPedReg.dhEvento = data;
			evento.infEvento.pedRegEvento.infPedReg.verAplic = "1.00";

			nfse_nacional_eventos_v1_02.TE101101 informacao = new nfse_nacional_eventos_v1_02.TE101101()
			{
				xDesc = nfse_nacional_eventos_v1_02.TE101101XDesc.CancelamentodeNFSe,
				cMotivo = (orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento == 1) ? nfse_nacional_eventos_v1_02.TSCodJustCanc.Item1 : nfse_nacional_eventos_v1_02.TSCodJustCanc.Item2,
				xMotivo =
					(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento == 1)
						? "1 - Erro na Emissão" : "2 - Serviço não Prestado"
			};

			evento.infEvento.pedRegEvento.infPedReg.Item1 = informacao;

			return evento;
		}


		#region funcoes gerais

		/// <summary>
		/// Posts JSON to url with the token in the query string and returns the body as text. A
		/// WebException with a response yields that error body, and one without a response yields
		/// the exception text; other exceptions propagate. The client certificate is attached only
		/// for https URLs.
		/// </summary>
		private string Transmite(string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, string json, string token)
		{
			string resposta = "";

			// Monta URL com token no QUERY
			url = MontaUrlComToken(url, token);
			Log.WriteLine("================================");
			// Every occurrence of the token is masked in the logged URL. MontaUrlComToken has
			// already rejected a blank token, so Replace never receives an empty search string.
			Log.WriteLine("Operacao POST: " + url.Replace(token, "***"));

			// Both settings are static on ServicePointManager, so each call resets TLS 1.2 and the
			// certificate rule for every request in the process, not just this one.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			ServicePointManager.ServerCertificateValidationCallback =
				new System.Net.Security.RemoteCertificateValidationCallback(
					(sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
				);

			try
			{
				HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);

				if (url.ToLower().StartsWith("https") && certificado != null)
				{
					webRequest.ClientCertificates.Add(certificado);
					Log.WriteLine("Certificado anexado");
				}

				// Monta HttpWebRequest
				webRequest.Method = "POST";
				webRequest.ContentType = "application/json";
				webRequest.Accept = "application/json";

				// NADA de Authorization Bearer agora
				webRequest.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, deflate");

				// 100000 ms, that is 100 seconds, both for getting the response and for each
				// stream read or write.
				webRequest.Timeout = 100000;
				webRequest.ReadWriteTimeout = 100000;
				// With KeepAlive false, the connection closes after each request, so every call
				// makes a new TLS handshake with the certificate.
				webRequest.KeepAlive = false;

				byte[] postData = Encoding.UTF8.GetBytes(json);
				webRequest.ContentLength = postData.Length;

				Log.WriteLine("JSON LENGTH: " + postData.Length);

				using (Stream requestStream = webRequest.GetRequestStream())
				{
					requestStream.Write(postData, 0, postData.Length);
				}

				using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
				{
					Log.WriteLine("HTTP STATUS: " + response.StatusCode);

					using (StreamReader reader = new StreamReader(response.GetResponseStream()))
					{
						resposta = reader.ReadToEnd();
					}
				}
			}
			catch (WebException wex)
			{
				Log.WriteLine("ERRO HTTP POST: " + wex.Message);

				// The as-cast yields null for a non-HTTP response, which then goes to the branch
				// that stores the whole exception text.
				HttpWebResponse eResp = wex.Response as HttpWebResponse;
				if (eResp != null)
				{
					using (StreamReader sr = new StreamReader(eResp.GetResponseStream()))
					{
						resposta = sr.ReadToEnd();
					}
				}
				else
				{
					resposta = wex.ToString();
				}
			}

			Log.WriteLine("RESPOSTA FINAL:");
			Log.WriteLine(resposta);
			Log.WriteLine("================================");

			return resposta;
		}
		/// <summary>
		/// GET counterpart of Transmite, with the same token, TLS, certificate and timeout handling
		/// but no request body and no Accept-Encoding header. It logs the status but not the body,
		/// which its callers log.
		/// </summary>
		private string TransmiteGET(string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, string token)
		{
			string resposta = "";

			// Inserir token no QUERY PARAM
			url = MontaUrlComToken(url, token);
			Log.WriteLine("Operacao GET: " + url.Replace(token, "***"));

			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			ServicePointManager.ServerCertificateValidationCallback =
				new System.Net.Security.RemoteCertificateValidationCallback(
					(sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
				);

			try
			{
				HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);

				if (url.ToLower().StartsWith("https") && certificado != null)
				{
					webRequest.ClientCertificates.Add(certificado);
					Log.WriteLine("Certificado anexado (GET)");
				}

				webRequest.Method = "GET";
				webRequest.ContentType = "application/json";
				webRequest.Accept = "application/json";

				webRequest.Timeout = 100000;
				webRequest.ReadWriteTimeout = 100000;
				webRequest.KeepAlive = false;

				using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
				{
					Log.WriteLine("HTTP STATUS: " + response.StatusCode);

					using (StreamReader sr = new StreamReader(response.GetResponseStream()))
					{
						resposta = sr.ReadToEnd();
					}
				}
			}
			catch (WebException ex)
			{
				Log.WriteLine("ERRO HTTP GET: " + ex.Message);

				// An error status such as 404 arrives as a WebException carrying the response, so
				// the error body is returned and the caller sees it as ordinary text.
				if (ex.Response != null)
				{
					using (HttpWebResponse resp = (HttpWebResponse)ex.Response)
					using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
					{
						resposta = sr.ReadToEnd();
					}
				}
				else
				{
					resposta = ex.ToString();
				}
			}

			return resposta;
		}


		/// <summary>
		/// Acrescenta token ao final da URL
		/// </summary>
		private string MontaUrlComToken(string baseUrl, string token)
		{
			// Throws for a null, empty or whitespace token. The token is appended unencoded: a
			// base ending "/nfse/K" gives "/nfse/K?token=T", and a base already holding "?a=1"
			// gets "&token=T".
			if (String.IsNullOrWhiteSpace(token))
				throw new Exception("Token NFSe não informado.");

			// Já existe ? Então usa &
			if (baseUrl.Contains("?"))
				return baseUrl + "&token=" + token;

			// Caso contrário, usa ?
			return baseUrl + "?token=" + token;
		}

		/// <summary>
		/// Streams a successful GET body into the fixed file lotes/aki222x.pdf, replacing it each
		/// time; the lotes folder must already exist or FileStream throws. The return value is
		/// empty on success and holds the error body on an HTTP error; exceptions other than
		/// WebException propagate.
		/// </summary>
		private string TransmiteGetPdf(string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado)
		{

			string resposta = "";
			Log.WriteLine("Operacao: " + url);
			try
			{
				HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
				if (url.ToLower().StartsWith("https") && null != certificado)
				{
				}
				webRequest.Method = "GET";
				webRequest.ContentType = "application/pdf";


				using (HttpWebResponse httpWebResponse = webRequest.GetResponse() as HttpWebResponse)
				{
					if (webRequest.HaveResponse && httpWebResponse != null) // If we have a response (check with the documentation to see if a response is always returned)
					{
						using (FileStream fs = new FileStream("lotes/aki222x.pdf", FileMode.Create))
						{
							httpWebResponse.GetResponseStream().CopyTo(fs);
						}
					}
				}

			}
			catch (WebException ex)
			{

				Log.WriteLine("ERRO: " + ex.ToString());

				if (ex.Response != null)
				{
					using (HttpWebResponse httpResponse = (HttpWebResponse)ex.Response)
					{
						using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
						{
							resposta = streamReader.ReadToEnd();
						}
					}
				}
			}

			return resposta;


		}
		/// <summary>
		/// Decompresses a gzip byte array and decodes the result as UTF-8. The GZipStream is closed
		/// first so decompression has finished, while output stays open and ToArray returns all
		/// written bytes. Bytes that are not valid gzip throw InvalidDataException.
		/// </summary>
		private string Unzip(byte[] bytes)
		{

			using (System.IO.MemoryStream input = new System.IO.MemoryStream(bytes))
			using (System.IO.MemoryStream output = new System.IO.MemoryStream())
			{
				using (System.IO.Compression.GZipStream stream = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress))
				{
					stream.CopyTo(output);
				}
				return System.Text.Encoding.UTF8.GetString(output.ToArray());
			}
		}

		/// <summary>
		/// Resolves both paths against the current directory and throws unless the target is the
		/// base folder or lies under it, comparing case-insensitively; the original relative path
		/// is returned unchanged. The separator added to the base keeps "lotes2/a" from passing as
		/// inside "lotes", and "lotes/../x" resolves outside and throws.
		/// </summary>
		private static string CaminhoDentroDaPasta(string pastaBase, string caminho)
		{
			string baseCompleta = Path.GetFullPath(pastaBase).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string completo = Path.GetFullPath(caminho).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			if (!completo.Equals(baseCompleta, StringComparison.OrdinalIgnoreCase) &&
				!completo.StartsWith(baseCompleta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
			{
				throw new Exception("Caminho de arquivo fora da pasta " + pastaBase + ": " + caminho);
			}
			return caminho;
		}


		/// <summary>
		/// Creates lotes/&lt;cnpj&gt; when needed and writes ID as one line to the file
		/// &lt;Numero&gt;.&lt;Serie&gt;.&lt;Tipo&gt;, replacing any earlier file for the same RPS.
		/// The folder check throws if cnpj or the file name would leave lotes.
		/// </summary>
		private void SalvaArquivoConsultaRps_ChaveDPS(string ID, string cnpj, nfsetipos.tcIdentificacaoRps rps)
		{
			string pasta = CaminhoDentroDaPasta("lotes", Path.Combine("lotes", cnpj));


			if (!Directory.Exists(pasta))
			{
				Directory.CreateDirectory(pasta);
			}

			System.IO.StreamWriter arquivoDPS;
			pasta = CaminhoDentroDaPasta("lotes", Path.Combine(pasta, rps.Numero + "." + rps.Serie + "." + rps.Tipo));
			arquivoDPS = new StreamWriter(pasta);
			arquivoDPS.WriteLine(ID);
			arquivoDPS.Close();

		}
		/// <summary>
		/// Reads back the first line of the file that SalvaArquivoConsultaRps_ChaveDPS writes for
		/// the same provider, number, series and type. A missing file is logged and gives an empty
		/// string, and the folder check runs before the existence test and can throw.
		/// </summary>
		private string SelecionaChaveDPS(BeltaroConsultarNfseRpsEnvio envio)
		{
			string arq_chDPS = CaminhoDentroDaPasta("lotes", Path.Combine("lotes", envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item,
				envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo));

			if (!File.Exists(arq_chDPS))
			{
				Log.WriteLine("ERRO: arquivo \"" + arq_chDPS + "\" contendo a chave do DPS não encontrado");
				return "";
			}
			else
			{
				StreamReader arquivoChave = new StreamReader(arq_chDPS);
				string chave = arquivoChave.ReadLine();
				arquivoChave.Close();
				return chave;
			}
		}

		/// <summary>
		/// Only writes log lines. gCompraGov fields are logged when they have a value. When
		/// IBSCBSTot exists, its gIBS and gIBSUF are dereferenced without checks, so a total
		/// lacking them throws NullReferenceException.
		/// </summary>
		private void ImprimeNovasTagsValorIBSCBS(nfsetipos.tcInfDeclaracaoPrestacaoServico declaracaoOrig)
		{
			if (
				(declaracaoOrig.IBSCBS != null) &&
				(declaracaoOrig.IBSCBS.valores != null) &&
				(declaracaoOrig.IBSCBS.valores.trib != null)
			)
			{
				if (declaracaoOrig.IBSCBS.valores.trib.gCompraGov != null)
				{
					nfsetipos.tcGCompraGov gCompraGov = declaracaoOrig.IBSCBS.valores.trib.gCompraGov;
					if (gCompraGov.tpEnteGov.HasValue) Log.WriteLine("declaracaoOrig.IBSCBS.valores.trib.gCompraGov.tpEnteGov " + declaracaoOrig.IBSCBS.valores.trib.gCompraGov.tpEnteGov);
					if (gCompraGov.pRedutor.HasValue) Log.WriteLine("declaracaoOrig.IBSCBS.valores.trib.gCompraGov.pRedutor " + declaracaoOrig.IBSCBS.valores.trib.gCompraGov.pRedutor);
					if (gCompraGov.tpOperGov.HasValue) Log.WriteLine("declaracaoOrig.IBSCBS.valores.trib.gCompraGov.tpOperGov " + declaracaoOrig.IBSCBS.valores.trib.gCompraGov.tpOperGov);
				}

				if (declaracaoOrig.IBSCBS.valores.trib.total != null)
				{
					nfsetipos.tcTotal total = declaracaoOrig.IBSCBS.valores.trib.total;
					if (total.IBSCBSTot != null)
					{
						nfsetipos.tcIBSCBSTot ibscbsTot = total.IBSCBSTot;
						if (ibscbsTot != null)
						{
							Log.WriteLine("ibscbsTot.vBCIBSCBS " + ibscbsTot.vBCIBSCBS);
							Log.WriteLine("ibscbsTot.gIBS.gIBSUF.vDevTrib " + ibscbsTot.gIBS.gIBSUF.vDevTrib);
							Log.WriteLine("ibscbsTot.gIBS.gIBSUF.vIBSUF " + ibscbsTot.gIBS.gIBSUF.vIBSUF);
						}
					}
				}
			}
		}

		/// <summary>
		/// Logs cClassTrib for each complement service that has IBSCBS data; a null
		/// ComplementoServicos array throws.
		/// </summary>
		private void ImprimeNovasTagsServicoIBSCBS(BeltaroEnviarLoteRpsEnvio envio)
		{
			for (int i = 0; i < envio.ComplementoServicos.Length; i++)
			{
				nfsetipos.tcDadosServico servico = envio.ComplementoServicos[i].Servico;
				if (servico.IBSCBS != null)
				{
					Log.WriteLine("servicos.IBSCBS.cClassTrib " + servico.IBSCBS.cClassTrib);
				}
			}
		}
		/// <summary>
		/// Strings longer than nine characters lose their first four characters and then their
		/// leading zeros, so "ABCD000123456" gives "123456"; strings of nine characters or fewer
		/// are returned unchanged.
		/// </summary>
		private string FormataNumero(string psnumero)
		{
			return (psnumero.Length > 9) ? psnumero.Substring(4).TrimStart('0') : psnumero;
		}

		#endregion
	}
}
