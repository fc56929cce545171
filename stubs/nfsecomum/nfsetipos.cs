// Stand-in dos tipos ABRASF do SDK do integrador (nfsetipos), só com os campos que o plug-in lê.
// XmlSerializer os lê de um arquivo XML com os nomes dos campos. Não é o SDK real.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
	public enum ItemChoiceType
	{
		CNPJ,
		CPF
	}

	public class tcCpfCnpj
	{
		public string Item;
		public ItemChoiceType ItemElementName;
	}

	public class tcIdentificacaoRps
	{
		public string Numero;
		public string Serie;
		public int Tipo;
	}

	public class tcIdentificacaoPessoaEmpresa
	{
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
	}

	public class ConsultarLoteRpsEnvio
	{
		public tcIdentificacaoPessoaEmpresa Prestador;
		public string Protocolo;
	}

	public class ConsultarNfseRpsEnvio
	{
		public tcIdentificacaoRps IdentificacaoRps;
		public tcIdentificacaoPessoaEmpresa Prestador;
	}

	public class CancelarNfseEnvio
	{
		public tcPedidoCancelamento Pedido;
	}

	public class tcPedidoCancelamento
	{
		public tcInfPedidoCancelamento InfPedidoCancelamento;
	}

	public class tcInfPedidoCancelamento
	{
		public tcIdentificacaoPessoaEmpresa IdentificacaoNfse;
		public int CodigoCancelamento;
	}

	public class EnviarLoteRpsEnvio
	{
		public tcLoteRps LoteRps;
	}

	public class tcLoteRps
	{
		public tcCpfCnpj CpfCnpj;
		public tcDeclaracaoPrestacaoServico[] ListaRps;
	}

	public class tcDeclaracaoPrestacaoServico
	{
		public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
	}

	public class tcInfDeclaracaoPrestacaoServico
	{
		public tcInfRps Rps;
		public DateTime Competencia;
		public tcDadosServico Servico;
		public tcIdentificacaoPessoaEmpresa Prestador;
		public tcDadosTomador Tomador;
		public tcDadosIntermediario Intermediario;
		public int RegimeEspecialTributacao;
		public int OptanteSimplesNacional;
		public tcIBSCBS IBSCBS;
	}

	public class tcInfRps
	{
		public tcIdentificacaoRps IdentificacaoRps;
		public DateTime DataEmissao;
		public tcIdentificacaoRps RpsSubstituido;
	}

	public class tcDadosServico
	{
		public tcValoresDeclaracaoServico Valores;
		public int IssRetido;
		public string ItemListaServico;
		public string CodigoTributacaoMunicipio;
		public string CodigoNbs;
		public string Discriminacao;
		public int CodigoMunicipio;
		public int ExigibilidadeISS;
		public string CST;
		public tcIBSCBSServico IBSCBS;
	}

	public class tcIBSCBSServico
	{
		public string cClassTrib;
	}

	public class tcValoresDeclaracaoServico
	{
		public decimal ValorServicos;
		public decimal ValorPis;
		public decimal ValorCofins;
		public decimal ValorInss;
		public decimal ValorIr;
		public decimal ValorCsll;
		public decimal ValorIss;
		public decimal Aliquota;
		public decimal DescontoIncondicionado;
		public decimal DescontoCondicionado;
	}

	public class tcDadosPrestador
	{
		public string RazaoSocial;
		public tcEndereco Endereco;
		public tcContato Contato;
	}

	public class tcDadosTomador
	{
		public tcIdentificacaoPessoaEmpresa IdentificacaoTomador;
		public string RazaoSocial;
		public tcEndereco Endereco;
		public tcContato Contato;
	}

	public class tcDadosIntermediario
	{
		public tcIdentificacaoPessoaEmpresa IdentificacaoIntermediario;
		public string RazaoSocial;
	}

	public class tcEndereco
	{
		public string Endereco;
		public string Numero;
		public string Complemento;
		public string Bairro;
		public int CodigoMunicipio;
		public string Uf;
		public string CodigoPais;
		public string Cep;
	}

	public class tcContato
	{
		public string Telefone;
		public string Email;
	}

	public class tcIBSCBS
	{
		public string finNFSe;
		public string indFinal;
		public string cIndOp;
		public string tpOper;
		public tcGRefNFSe gRefNFSe;
		public string tpEnteGov;
		public string indDest;
		public tcDest dest;
		public tcImovel imovel;
		public tcValoresIBSCBS valores;
	}

	public class tcGRefNFSe
	{
		public string[] refNFSe;
	}

	public class tcDest
	{
		public string Item;
		public string xNome;
		public tcEnd end;
		public string fone;
		public string email;
	}

	public enum tcEndChoice
	{
		Item,
		Item1
	}

	public class tcEnd
	{
		[XmlElement(typeof(tcEndNac))]
		[XmlElement(typeof(tcEndExt))]
		public object Item;
		public tcEndChoice ItemElementName;
		public string xLgr;
		public string nro;
		public string xCpl;
		public string xBairro;
	}

	public class tcEndNac
	{
		public string cMun;
		public string CEP;
	}

	public class tcEndExt
	{
		public string cPais;
		public string cEndPost;
		public string xCidade;
		public string xEstProvReg;
	}

	public class tcImovel
	{
		public string inscImobFisc;
	}

	public class tcValoresIBSCBS
	{
		public tcGReeRepRes gReeRepRes;
		public tcTrib trib;
	}

	public class tcGReeRepRes
	{
		public tcDocumentos[] documentos;
	}

	public enum tcDocumentosChoiceType
	{
		DFeNacional,
		docFiscalOutro,
		docOutro
	}

	public class tcDocumentos
	{
		[XmlElement(typeof(tcDFeNacional))]
		[XmlElement(typeof(tcDocFiscalOutro))]
		[XmlElement(typeof(tcDocOutro))]
		public object Item;
		public tcDocumentosChoiceType ItemElementName;
		public tcFornec fornec;
		public string dtEmiDoc;
		public string dtCompDoc;
		public string tpReeRepRes;
		public string xTpReeRepRes;
		public decimal vlrReeRepRes;
	}

	public class tcDFeNacional
	{
		public string tipoChaveDFe;
		public string xTipoChaveDFe;
		public string chaveDFe;
	}

	public class tcDocFiscalOutro
	{
		public string cMunDocFiscal;
		public string nDocFiscal;
		public string xDocFiscal;
	}

	public class tcDocOutro
	{
		public string nDoc;
		public string xDoc;
	}

	public class tcFornec
	{
		public string Item;
		public string xNome;
	}

	public class tcTrib
	{
		public tcGIBSCBS gIBSCBS;
		public tcGCompraGov gCompraGov;
		public tcTotal total;
	}

	public class tcGIBSCBS
	{
		public string CST;
		public string cClassTrib;
		public string cCredPres;
		public tcGTribRegular gTribRegular;
		public tcGDif gDif;
	}

	public class tcGTribRegular
	{
		public string CSTReg;
		public string cClassTribReg;
	}

	public class tcGDif
	{
		public decimal pDifUF;
		public decimal pDifMun;
		public decimal pDifCBS;
	}

	public class tcGCompraGov
	{
		public int? tpEnteGov;
		public decimal? pRedutor;
		public int? tpOperGov;
	}

	public class tcTotal
	{
		public tcIBSCBSTot IBSCBSTot;
	}

	public class tcIBSCBSTot
	{
		public decimal vBCIBSCBS;
		public tcGIBS gIBS;
	}

	public class tcGIBS
	{
		public tcGIBSUF gIBSUF;
	}

	public class tcGIBSUF
	{
		public decimal vDevTrib;
		public decimal vIBSUF;
	}
}
