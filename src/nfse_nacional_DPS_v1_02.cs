// Classes do leiaute nacional da DPS (v1.02), na forma das geradas pelo xsd, só com os membros que o plug-in usa.
using System.Xml.Serialization;

namespace nfse_nacional_DPS_v1_02
{
	/// <summary>
	/// The root and every element under it, since none sets a namespace of its own, are written in
	/// the namespace given here. IsNullable false keeps a null root from being written as a nil
	/// element.
	/// </summary>
	[XmlRoot("DPS", Namespace = "http://www.sped.fazenda.gov.br/nfse", IsNullable = false)]
	public class TCDPS
	{
		/// <summary>
		/// XmlSerializer leaves null reference fields out, so only the groups the caller fills
		/// appear. It writes fields in their declared order, so this order is the element order in
		/// the XML.
		/// </summary>
		public TCInfDPS infDPS;
		/// <summary>
		/// versao goes out as an attribute of the DPS root, not as a child element.
		/// </summary>
		[XmlAttribute]
		public string versao;
	}

	public class TCInfDPS
	{
		/// <summary>
		/// An enum field with no Specified flag is always written, even if never set. A new
		/// TCInfDPS gives &lt;tpAmb&gt;1&lt;/tpAmb&gt;, the XmlEnum text of the first member.
		/// </summary>
		public TSTipoAmbiente tpAmb;
		public string dhEmi;
		public string verAplic;
		public string serie;
		public string nDPS;
		public string dCompet;
		/// <summary>
		/// TSEmitenteDPS has a single member, so tpEmit is always written as 1.
		/// </summary>
		public TSEmitenteDPS tpEmit;
		public string cLocEmi;
		public TCSubstituicao subst;
		public TCInfoPrestador prest;
		public TCInfoPessoa toma;
		public TCInfoPessoa interm;
		public TCServ serv;
		public TCInfoValores valores;
		public TCRTCInfoIBSCBS IBSCBS;
		/// <summary>
		/// Id is written as an attribute of infDPS with XML type ID, not as an element.
		/// </summary>
		[XmlAttribute(DataType = "ID")]
		public string Id;
	}

	public enum TSTipoAmbiente
	{
		[XmlEnum("1")] Item1,
		[XmlEnum("2")] Item2
	}

	public enum TSEmitenteDPS
	{
		[XmlEnum("1")] Item1
	}

	public class TCSubstituicao
	{
		public string chSubstda;
		public TSCodJustSubst cMotivo;
		public string xMotivo;
	}

	public enum TSCodJustSubst
	{
		[XmlEnum("01")] Item01,
		[XmlEnum("02")] Item02,
		[XmlEnum("03")] Item03,
		[XmlEnum("04")] Item04,
		[XmlEnum("05")] Item05,
		[XmlEnum("99")] Item99
	}

	/// <summary>
	/// This enum and ItemChoiceType1 have the same members. TCInfoPrestador uses this one and
	/// TCInfoPessoa the other, and the member names must match the element names CNPJ and CPF.
	/// </summary>
	public enum ItemChoiceType
	{
		CNPJ,
		CPF
	}

	public enum ItemChoiceType1
	{
		CNPJ,
		CPF
	}

	public class TCInfoPrestador
	{
		/// <summary>
		/// XmlChoiceIdentifier lets ItemElementName decide whether Item is written as CNPJ or CPF.
		/// Left at its default, CNPJ, a CPF number would be written inside a CNPJ element.
		/// </summary>
		[XmlElement("CNPJ", typeof(string))]
		[XmlElement("CPF", typeof(string))]
		[XmlChoiceIdentifier("ItemElementName")]
		public string Item;
		/// <summary>
		/// XmlIgnore keeps the selector itself out of the XML; it only names Item's element.
		/// </summary>
		[XmlIgnore]
		public ItemChoiceType ItemElementName;
		public string CAEPF;
		public string IM;
		public string xNome;
		public TCEndereco end;
		public string fone;
		public string email;
		public TCRegTrib regTrib;
	}

	public class TCInfoPessoa
	{
		[XmlElement("CNPJ", typeof(string))]
		[XmlElement("CPF", typeof(string))]
		[XmlChoiceIdentifier("ItemElementName")]
		public string Item;
		[XmlIgnore]
		public ItemChoiceType1 ItemElementName;
		public string CAEPF;
		public string IM;
		public string xNome;
		public TCEndereco end;
		public string fone;
		public string email;
	}

	public class TCEndereco
	{
		/// <summary>
		/// The runtime type of Item picks the element: a TCEnderExt is written as endExt and a
		/// TCEnderNac as endNac. Null leaves both out, and an object of any other type makes
		/// serialization throw.
		/// </summary>
		[XmlElement("endExt", typeof(TCEnderExt))]
		[XmlElement("endNac", typeof(TCEnderNac))]
		public object Item;
		public string xLgr;
		public string nro;
		public string xCpl;
		public string xBairro;
	}

	public class TCEnderNac
	{
		public string cMun;
		public string CEP;
	}

	public class TCEnderExt
	{
		public string cPais;
		public string cEndPost;
		public string xCidade;
		public string xEstProvReg;
	}

	public class TCRegTrib
	{
		public TSOpSimpNac opSimpNac;
		public TSRegimeApuracaoSimpNac regApTribSN;
		/// <summary>
		/// regApTribSN is written only when regApTribSNSpecified is true; otherwise it is left out,
		/// whatever its value.
		/// </summary>
		[XmlIgnore]
		public bool regApTribSNSpecified;
		public TSRegEspTrib regEspTrib;
	}

	public enum TSOpSimpNac
	{
		[XmlEnum("1")] NaoOptante,
		[XmlEnum("2")] OptanteMEI,
		[XmlEnum("3")] OptanteMEEPP
	}

	public enum TSRegimeApuracaoSimpNac
	{
		[XmlEnum("1")] Item1,
		[XmlEnum("2")] Item2,
		[XmlEnum("3")] Item3
	}

	/// <summary>
	/// The codes skip 4 and 5. A value cast from 4 has no member here, and XmlSerializer throws on
	/// an undefined enum value.
	/// </summary>
	public enum TSRegEspTrib
	{
		[XmlEnum("0")] Item0,
		[XmlEnum("1")] Item1,
		[XmlEnum("2")] Item2,
		[XmlEnum("3")] Item3,
		[XmlEnum("6")] Item6
	}

	public class TCServ
	{
		public TCLocPrest locPrest;
		public TCCServ cServ;
		public TCComExterior comExt;
		public TCLocacaoSublocacao lsadppu;
		public TCInfoObra obra;
		public TCAtvEvento atvEvento;
		public TCExploracaoRodoviaria explRod;
		public TCInfoCompl infoCompl;
	}

	public class TCLocPrest
	{
		public string cLocPrestacao;
	}

	public class TCCServ
	{
		public string cTribNac;
		public string xDescServ;
		public string cNBS;
		public string cIntContrib;
	}

	/// <summary>
	/// Empty groups such as this one are written as an empty element, for example &lt;comExt /&gt;,
	/// when set to a new instance, and are left out when null.
	/// </summary>
	public class TCComExterior
	{
	}

	public class TCLocacaoSublocacao
	{
	}

	public class TCInfoObra
	{
	}

	public class TCAtvEvento
	{
	}

	public class TCExploracaoRodoviaria
	{
	}

	public class TCInfoCompl
	{
	}

	public class TCInfoValores
	{
		public TCVServPrest vServPrest;
		public TCVDescCondIncond vDescCondIncond;
		public TCInfoDedRed vDedRed;
		public TCInfoTributacao trib;
	}

	public class TCVServPrest
	{
		public string vReceb;
		public string vServ;
	}

	public class TCVDescCondIncond
	{
		public string vDescIncond;
		public string vDescCond;
	}

	public class TCInfoDedRed
	{
	}

	public class TCInfoTributacao
	{
		public TCTribMunicipal tribMun;
		public TCTribFederal tribFed;
		public TCTribTotal totTrib;
	}

	public class TCTribMunicipal
	{
		public TSTribISSQN tribISSQN;
		public TSTipoImunidadeISSQN tpImunidade;
		/// <summary>
		/// tpImunidade appears only when this flag is true.
		/// </summary>
		[XmlIgnore]
		public bool tpImunidadeSpecified;
		public TCExigSuspensa exigSusp;
		public TCBeneficioMunicipal BM;
		public TSTipoRetISSQN tpRetISSQN;
		public string pAliq;
	}

	public enum TSTribISSQN
	{
		[XmlEnum("1")] Item1,
		[XmlEnum("2")] Item2,
		[XmlEnum("3")] Item3,
		[XmlEnum("4")] Item4
	}

	public enum TSTipoImunidadeISSQN
	{
		[XmlEnum("0")] Item0,
		[XmlEnum("1")] Item1,
		[XmlEnum("2")] Item2,
		[XmlEnum("3")] Item3,
		[XmlEnum("4")] Item4,
		[XmlEnum("5")] Item5
	}

	public class TCExigSuspensa
	{
		public TSOpExigSuspensa tpSusp;
		public string nProcesso;
	}

	public enum TSOpExigSuspensa
	{
		[XmlEnum("1")] Item1,
		[XmlEnum("2")] Item2
	}

	public class TCBeneficioMunicipal
	{
	}

	public enum TSTipoRetISSQN
	{
		[XmlEnum("1")] Item1,
		[XmlEnum("2")] Item2,
		[XmlEnum("3")] Item3
	}

	public class TCTribFederal
	{
		public TCTribOutrosPisCofins piscofins;
		public string vRetCP;
		public string vRetIRRF;
		public string vRetCSLL;
	}

	public class TCTribOutrosPisCofins
	{
		public TSTipoCST CST;
		public string vBCPisCofins;
		public string pAliqPis;
		public string pAliqCofins;
		public string vPis;
		public string vCofins;
		public TSTipoRetPISCofins tpRetPisCofins;
		/// <summary>
		/// TSTipoRetPISCofins has one member, so this flag alone decides whether
		/// &lt;tpRetPisCofins&gt;1&lt;/tpRetPisCofins&gt; is written.
		/// </summary>
		[XmlIgnore]
		public bool tpRetPisCofinsSpecified;
	}

	public enum TSTipoCST
	{
		[XmlEnum("00")] Item00,
		[XmlEnum("01")] Item01,
		[XmlEnum("02")] Item02,
		[XmlEnum("03")] Item03,
		[XmlEnum("04")] Item04,
		[XmlEnum("05")] Item05,
		[XmlEnum("06")] Item06,
		[XmlEnum("07")] Item07,
		[XmlEnum("08")] Item08,
		[XmlEnum("09")] Item09
	}

	public enum TSTipoRetPISCofins
	{
		[XmlEnum("1")] Item1
	}

	public class TCTribTotal
	{
		/// <summary>
		/// A boxed TSTipoIndTotTrib is written as &lt;indTotTrib&gt;0&lt;/indTotTrib&gt;, and a
		/// TCTribTotalMonet as vTotTrib holding its three values. totTrib holds one form or the
		/// other, never both.
		/// </summary>
		[XmlElement("indTotTrib", typeof(TSTipoIndTotTrib))]
		[XmlElement("vTotTrib", typeof(TCTribTotalMonet))]
		public object Item;
	}

	public class TCTribTotalMonet
	{
		public string vTotTribFed;
		public string vTotTribEst;
		public string vTotTribMun;
	}

	public enum TSTipoIndTotTrib
	{
		[XmlEnum("0")] Item0
	}

	public class TCRTCInfoIBSCBS
	{
		/// <summary>
		/// finNFSe has one member and no Specified flag, so it is always written as 0.
		/// </summary>
		public TSRTCFinNFSe finNFSe;
		public TSRTCIndFinal indFinal;
		public string cIndOp;
		public TSRTCTpOper tpOper;
		/// <summary>
		/// tpOper is written only when this flag is true.
		/// </summary>
		[XmlIgnore]
		public bool tpOperSpecified;
		/// <summary>
		/// The array is wrapped: {"a","b"} becomes
		/// &lt;gRefNFSe&gt;&lt;refNFSe&gt;a&lt;/refNFSe&gt;&lt;refNFSe&gt;b&lt;/refNFSe&gt;&lt;/gRefNFSe&gt;.
		/// A null array leaves gRefNFSe out, and with IsNullable false null entries are skipped
		/// rather than written as nil.
		/// </summary>
		[XmlArrayItem("refNFSe", IsNullable = false)]
		public string[] gRefNFSe;
		public TSRTCTpEnteGov tpEnteGov;
		/// <summary>
		/// tpEnteGov is written only when this flag is true.
		/// </summary>
		[XmlIgnore]
		public bool tpEnteGovSpecified;
		public TSRTCIndDest indDest;
		public TCRTCInfoDest dest;
		public TCRTCInfoImovel imovel;
		public TCRTCInfoValoresIBSCBS valores;
	}

	public enum TSRTCFinNFSe
	{
		[XmlEnum("0")] Item0
	}

	public enum TSRTCIndFinal
	{
		[XmlEnum("0")] Item0,
		[XmlEnum("1")] Item1
	}

	public enum TSRTCTpOper
	{
		[XmlEnum("1")] Item1,
		[XmlEnum("2")] Item2,
		[XmlEnum("3")] Item3,
		[XmlEnum("4")] Item4,
		[XmlEnum("5")] Item5
	}

	public enum TSRTCTpEnteGov
	{
		[XmlEnum("1")] Item1,
		[XmlEnum("2")] Item2,
		[XmlEnum("3")] Item3,
		[XmlEnum("4")] Item4
	}

	public enum TSRTCIndDest
	{
		[XmlEnum("0")] Item0,
		[XmlEnum("1")] Item1
	}

	public class TCRTCInfoDest
	{
		/// <summary>
		/// Item is always written as CNPJ; this class has no CPF choice.
		/// </summary>
		[XmlElement("CNPJ")]
		public string Item;
		public string xNome;
		public TCEndereco end;
		public string fone;
		public string email;
	}

	public class TCRTCInfoImovel
	{
		public string inscImobFisc;
	}

	public class TCRTCInfoValoresIBSCBS
	{
		/// <summary>
		/// Each TCRTCListaDoc is written as a documentos element inside one gReeRepRes element.
		/// </summary>
		[XmlArrayItem("documentos", IsNullable = false)]
		public TCRTCListaDoc[] gReeRepRes;
		public TCRTCInfoTributosIBSCBS trib;
	}

	public class TCRTCListaDoc
	{
		/// <summary>
		/// The runtime type picks dFeNacional, docFiscalOutro or docOutro, one per document. Any
		/// other type makes serialization throw.
		/// </summary>
		[XmlElement("dFeNacional", typeof(TCRTCListaDocDFe))]
		[XmlElement("docFiscalOutro", typeof(TCRTCListaDocFiscalOutro))]
		[XmlElement("docOutro", typeof(TCRTCListaDocOutro))]
		public object Item;
		public TCRTCListaDocFornec fornec;
		public string dtEmiDoc;
		public string dtCompDoc;
		public TSRTCTpReeRepRes tpReeRepRes;
		public string xTpReeRepRes;
		public string vlrReeRepRes;
	}

	public class TCRTCListaDocDFe
	{
		public TSRTCTipoChaveDFe tipoChaveDFe;
		public string xTipoChaveDFe;
		public string chaveDFe;
	}

	public enum TSRTCTipoChaveDFe
	{
		[XmlEnum("1")] Item1,
		[XmlEnum("2")] Item2,
		[XmlEnum("3")] Item3,
		[XmlEnum("9")] Item9
	}

	public class TCRTCListaDocFiscalOutro
	{
		public string cMunDocFiscal;
		public string nDocFiscal;
		public string xDocFiscal;
	}

	public class TCRTCListaDocOutro
	{
		public string nDoc;
		public string xDoc;
	}

	public class TCRTCListaDocFornec
	{
		[XmlElement("CNPJ")]
		public string Item;
		public string xNome;
	}

	public enum TSRTCTpReeRepRes
	{
		[XmlEnum("01")] Item01,
		[XmlEnum("02")] Item02,
		[XmlEnum("03")] Item03,
		[XmlEnum("04")] Item04,
		[XmlEnum("05")] Item05,
		[XmlEnum("99")] Item99
	}

	public class TCRTCInfoTributosIBSCBS
	{
		public TCRTCInfoTributosSitClas gIBSCBS;
	}

	public class TCRTCInfoTributosSitClas
	{
		public string CST;
		public string cClassTrib;
		public string cCredPres;
		public TCRTCInfoTributosTribRegular gTribRegular;
		public TCRTCInfoTributosDif gDif;
	}

	public class TCRTCInfoTributosTribRegular
	{
		public string CSTReg;
		public string cClassTribReg;
	}

	public class TCRTCInfoTributosDif
	{
		public string pDifUF;
		public string pDifMun;
		public string pDifCBS;
	}
}
