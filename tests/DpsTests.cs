/*
 * Checks how plugin_el_rtc turns the sample RPS batch into a national DPS. xUnit builds a new
 * instance for each test, so every test starts from a fresh EnviarLoteRps.xml in its own working
 * folder. A test edits the first RPS through Rps, or appends a setting with Configura, and then
 * calls Converte. Those edits apply to every later conversion in the same test, so the order of
 * steps matters.
 */
using System;
using System.IO;
using System.Xml;
using nfsecomum;
using nfsetipos;
using Xunit;
using dps = nfse_nacional_DPS_v1_02;

namespace plugins.Tests
{
	/// <summary>
	/// A DPS nacional montada a partir do lote de exemplo (exemplo/amostras/EnviarLoteRps.xml).
	/// </summary>
	public class DpsTests : PastaDeTrabalho
	{
		private readonly BeltaroEnviarLoteRpsEnvio lote;

		public DpsTests()
		{
			lote = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
		}

		/// <summary>
		/// Returns the live object inside lote, so setting its fields changes what the next
		/// Converte call reads.
		/// </summary>
		private tcInfDeclaracaoPrestacaoServico Rps
		{
			get { return lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico; }
		}

		/// <summary>
		/// Builds a new plug-in on each call and keeps only infDPS; ConverteLoteEmDps keeps the
		/// whole DPS because it serializes it.
		/// </summary>
		private dps.TCInfDPS Converte()
		{
			return new plugin_el_rtc().ConverteEnviarLoteRpsEnvio_DPS(lote, lote.EnviarLoteRpsEnvio).infDPS;
		}

		/// <summary>
		/// Appends one key=value line to the configuration file named after the sample prestador's
		/// CNPJ, inside the working folder, so the setting applies from the next conversion on.
		/// </summary>
		private static void Configura(string linha)
		{
			File.AppendAllText(Path.Combine("configurador", "12345678000199.ini"), linha + "\n");
		}

		[Fact]
		public void ConverteLoteEmDps()
		{
			dps.TCDPS dps_nacional = new plugin_el_rtc().ConverteEnviarLoteRpsEnvio_DPS(lote, lote.EnviarLoteRpsEnvio);
			dps.TCInfDPS inf = dps_nacional.infDPS;

			// The Id is "DPS", a 7-digit code, the digit 2 for a CNPJ prestador, the 14-digit
			// CNPJ, the series padded to 5 digits and the RPS number padded to 15.
			Assert.Equal("DPS" + "3550308" + "2" + "12345678000199" + "00001" + "000000000000015", inf.Id);
			// Conversion also writes the Id to a file under lotes, in a folder named after the
			// CNPJ and a file named after the RPS number, series and type.
			Assert.Equal(inf.Id, File.ReadAllText(Path.Combine("lotes", "12345678000199", "15.1.1")).Trim());
			Assert.Equal(dps.TSTipoAmbiente.Item2, inf.tpAmb);
			Assert.Equal("2025-12-15", inf.dCompet);
			Assert.Equal("12345678000199", inf.prest.Item);
			Assert.Equal("12345", inf.prest.IM);
			Assert.Equal(dps.TSOpSimpNac.OptanteMEEPP, inf.prest.regTrib.opSimpNac);
			Assert.Equal("98765432000110", inf.toma.Item);
			Assert.Equal("Tomador Exemplo Ltda", inf.toma.xNome);
			Assert.Equal("3304557", ((dps.TCEnderNac)inf.toma.end.Item).cMun);
			Assert.Equal("105000", inf.serv.cServ.cTribNac);
			Assert.Equal("115022000", inf.serv.cServ.cNBS);
			Assert.Equal("010501", inf.serv.cServ.cIntContrib);
			Assert.Equal("1000.00", inf.valores.vServPrest.vServ);
			Assert.Equal("5", inf.valores.trib.tribMun.pAliq);
			Assert.Equal(dps.TSTipoRetISSQN.Item2, inf.valores.trib.tribMun.tpRetISSQN);

			// Checks that the serialized output has a DPS root in the national namespace, that the
			// Id is an attribute, and that the address is written as endNac.
			XmlDocument xml = Serializa(dps_nacional);
			Assert.Equal("DPS", xml.DocumentElement.LocalName);
			Assert.Equal(NACIONAL, xml.DocumentElement.NamespaceURI);
			Assert.Equal(inf.Id, ((XmlElement)xml.GetElementsByTagName("infDPS", NACIONAL)[0]).GetAttribute("Id"));
			Assert.Equal("3304557", xml.GetElementsByTagName("endNac", NACIONAL)[0]["cMun", NACIONAL].InnerText);
			Assert.Equal("61.50", xml.GetElementsByTagName("vTotTrib", NACIONAL)[0]["vTotTribFed", NACIONAL].InnerText);
		}

		[Fact]
		public void SemNbsSemAliquotaOuComMaisDeUmRpsNaoHaDps()
		{
			// A single space counts as a missing NBS code; each later step restores the field
			// checked before it, so only one rule fails at a time.
			Rps.Servico.CodigoNbs = " ";
			Assert.Equal("Código NBS é obrigatório para emissão da NFSe.", Assert.Throws<Exception>(() => Converte()).Message);

			Rps.Servico.CodigoNbs = "115022000";
			Rps.Servico.Valores.Aliquota = 0;
			Assert.Equal("Alíquota do ISS não informada para o município (pAliq).", Assert.Throws<Exception>(() => Converte()).Message);

			lote.EnviarLoteRpsEnvio.LoteRps.ListaRps = new[] { lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0], lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0] };
			Assert.Equal("Envio de DPS suporta apenas 1 RPS por lote.", Assert.Throws<Exception>(() => Converte()).Message);
		}

		[Fact]
		public void IdComPrestadorCpfESerieNaoNumerica()
		{
			// With a CPF the Id digit becomes 1 and the 11-digit CPF is left-padded to 14, giving
			// 00012345678909; the series "A" becomes "1" in serie and 00001 in the Id.
			Rps.Prestador.CpfCnpj = new tcCpfCnpj { Item = "12345678909", ItemElementName = ItemChoiceType.CPF };
			Rps.Rps.IdentificacaoRps.Serie = "A";

			dps.TCInfDPS inf = Converte();
			Assert.Equal("DPS" + "3550308" + "1" + "00012345678909" + "00001" + "000000000000015", inf.Id);
			Assert.Equal(dps.ItemChoiceType.CPF, inf.prest.ItemElementName);
			Assert.Equal("1", inf.serie);
		}

		[Fact]
		public void ExigibilidadeDoIss()
		{
			// Pairs by index: exigibility 1 maps to Item1, 2 and 3 to Item4, 4 to Item3 and 5 to
			// Item2, none with a suspension.
			int[] exigibilidades = { 1, 2, 3, 4, 5 };
			dps.TSTribISSQN[] tributacoes = { dps.TSTribISSQN.Item1, dps.TSTribISSQN.Item4, dps.TSTribISSQN.Item4, dps.TSTribISSQN.Item3, dps.TSTribISSQN.Item2 };
			for (int i = 0; i < exigibilidades.Length; i++)
			{
				Rps.Servico.ExigibilidadeISS = exigibilidades[i];
				dps.TCTribMunicipal tributacao = Converte().valores.trib.tribMun;
				Assert.Equal(tributacoes[i], tributacao.tribISSQN);
				Assert.Null(tributacao.exigSusp);
			}

			// The immunity type comes only from the configuration, which must be written before
			// exigibility 6 is converted; 6 gives suspension type Item1 and 7 gives Item2.
			Configura("tpImunidadeISS=2");
			Rps.Servico.ExigibilidadeISS = 6;
			dps.TCTribMunicipal suspensa = Converte().valores.trib.tribMun;
			Assert.Equal(dps.TSOpExigSuspensa.Item1, suspensa.exigSusp.tpSusp);
			Assert.True(suspensa.tpImunidadeSpecified);
			Assert.Equal(dps.TSTipoImunidadeISSQN.Item2, suspensa.tpImunidade);

			Rps.Servico.ExigibilidadeISS = 7;
			Assert.Equal(dps.TSOpExigSuspensa.Item2, Converte().valores.trib.tribMun.exigSusp.tpSusp);
		}

		[Fact]
		public void PisCofinsDoRpsOuCalculados()
		{
			// By default the values come from the RPS; with calculaPisCofins=sim they are computed
			// from ValorServicos, and 40000 gives 260.00 and 1200.00, that is 0.65% and 3%.
			dps.TCTribOutrosPisCofins piscofins = Converte().valores.trib.tribFed.piscofins;
			Assert.Equal("6.50", piscofins.vPis);
			Assert.Equal("30.00", piscofins.vCofins);

			Configura("calculaPisCofins=sim");
			Rps.Servico.Valores.ValorServicos = 40000;
			piscofins = Converte().valores.trib.tribFed.piscofins;
			Assert.Equal("260.00", piscofins.vPis);
			Assert.Equal("1200.00", piscofins.vCofins);
		}

		[Fact]
		public void TotalDeTributosDoOptanteEDoNaoOptante()
		{
			// An optante prestador gets a monetary total split into federal, state and municipal
			// parts.
			dps.TCTribTotalMonet total = (dps.TCTribTotalMonet)Converte().valores.trib.totTrib.Item;
			Assert.Equal("61.50", total.vTotTribFed);
			Assert.Equal("0.00", total.vTotTribEst);
			Assert.Equal("50.00", total.vTotTribMun);

			// Value 2 marks a non-optante, and the total becomes the enum Item0 instead of the
			// monetary type.
			Rps.OptanteSimplesNacional = 2;
			dps.TCInfDPS inf = Converte();
			Assert.Equal(dps.TSOpSimpNac.NaoOptante, inf.prest.regTrib.opSimpNac);
			Assert.Equal(dps.TSTipoIndTotTrib.Item0, inf.valores.trib.totTrib.Item);
		}

		[Fact]
		public void RpsSubstituido()
		{
			// The complements match the RPS by Numero 15, Serie 1 and Tipo 1, and they supply the
			// replaced key and the reason code; code 1 gives Item01.
			Rps.Rps.RpsSubstituido = new tcIdentificacaoRps { Numero = "14", Serie = "1", Tipo = 1 };
			lote.ComplementoRps = new[]
			{
				new ComplementoRps { Numero = "15", Serie = "1", Tipo = 1, Campo = "chNFSubstituida", Valor = CHAVE },
				new ComplementoRps { Numero = "15", Serie = "1", Tipo = 1, Campo = "codMotivoSubst", Valor = "1" }
			};
			dps.TCSubstituicao substituicao = Converte().subst;
			Assert.Equal(CHAVE, substituicao.chSubstda);
			Assert.Equal(dps.TSCodJustSubst.Item01, substituicao.cMotivo);

			// Without complements the reason comes from the configuration, and 7 maps to Item99.
			lote.ComplementoRps = null;
			Configura("codMotivoSubst=7");
			Assert.Equal(dps.TSCodJustSubst.Item99, Converte().subst.cMotivo);
		}

		[Fact]
		public void CodigosDoIbsCbs()
		{
			// Operation type 3 must map to Item3 and set tpOperSpecified; the value 12.5 comes out
			// as 12.50.
			Rps.IBSCBS.tpOper = "3";
			Rps.IBSCBS.valores.gReeRepRes = new tcGReeRepRes
			{
				documentos = new[]
				{
					new tcDocumentos
					{
						ItemElementName = tcDocumentosChoiceType.DFeNacional,
						Item = new tcDFeNacional { tipoChaveDFe = "9", chaveDFe = CHAVE },
						fornec = new tcFornec { Item = "11222333000181" },
						tpReeRepRes = "99",
						vlrReeRepRes = 12.5m
					}
				}
			};

			dps.TCRTCInfoIBSCBS ibscbs = Converte().IBSCBS;
			Assert.Equal(dps.TSRTCIndFinal.Item1, ibscbs.indFinal);
			Assert.Equal(dps.TSRTCTpOper.Item3, ibscbs.tpOper);
			Assert.True(ibscbs.tpOperSpecified);
			Assert.Equal("000001", ibscbs.valores.trib.gIBSCBS.cClassTrib);
			dps.TCRTCListaDoc documento = ibscbs.valores.gReeRepRes[0];
			Assert.Equal(dps.TSRTCTipoChaveDFe.Item9, ((dps.TCRTCListaDocDFe)documento.Item).tipoChaveDFe);
			Assert.Equal(dps.TSRTCTpReeRepRes.Item99, documento.tpReeRepRes);
			Assert.Equal("12.50", documento.vlrReeRepRes);

			// An operation type with no matching enum value makes the conversion throw
			// ArgumentException.
			Rps.IBSCBS.tpOper = "6";
			Assert.Throws<ArgumentException>(() => Converte());
		}

		[Fact]
		public void TomadorNoExterior()
		{
			// The state EX sends the address to the foreign type: the country comes from
			// CodigoPais, the postal code from endPostExterior, and the city is fixed as EXTERIOR.
			Rps.Tomador.Endereco.Uf = "EX";
			Rps.Tomador.Endereco.CodigoPais = "US";
			Configura("endPostExterior=10001");

			dps.TCEnderExt exterior = (dps.TCEnderExt)Converte().toma.end.Item;
			Assert.Equal("US", exterior.cPais);
			Assert.Equal("10001", exterior.cEndPost);
			Assert.Equal("EXTERIOR", exterior.xCidade);
		}
	}
}
