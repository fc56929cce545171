// Classes do leiaute nacional de eventos da NFS-e (v1.02), na forma das geradas pelo xsd, só com os membros que o plug-in usa.
using System.Xml.Serialization;

namespace nfse_nacional_eventos_v1_02
{
	[XmlRoot("evento", Namespace = "http://www.sped.fazenda.gov.br/nfse", IsNullable = false)]
	public class TCEvento
	{
		public TCInfEvento infEvento;
		[XmlAttribute]
		public string versao;
	}

	public class TCInfEvento
	{
		public string verAplic;
		public TSAmbGeradorEvt ambGer;
		public string nSeqEvento;
		public string dhProc;
		public string nDFe;
		public TCPedRegEvt pedRegEvento;
		[XmlAttribute(DataType = "ID")]
		public string Id;
	}

	public enum TSAmbGeradorEvt
	{
		/// <summary>
		/// This enum has a single member, so ambGer is always written as 2.
		/// </summary>
		[XmlEnum("2")] Item2
	}

	public class TCPedRegEvt
	{
		public TCInfPedReg infPedReg;
		[XmlAttribute]
		public string versao;
	}

	public class TCInfPedReg
	{
		public TSTipoAmbiente tpAmb;
		public string verAplic;
		public string dhEvento;
		/// <summary>
		/// The XmlEnum texts on ItemChoiceType map its members to CNPJAutor and CPFAutor, so
		/// ItemElementName chooses between those elements. Left at its default, the author is
		/// written as CNPJAutor.
		/// </summary>
		[XmlElement("CNPJAutor", typeof(string))]
		[XmlElement("CPFAutor", typeof(string))]
		[XmlChoiceIdentifier("ItemElementName")]
		public string Item;
		[XmlIgnore]
		public ItemChoiceType ItemElementName;
		public string chNFSe;
		public string nPedRegEvento;
		/// <summary>
		/// The cancellation detail goes out under the element e101101.
		/// </summary>
		[XmlElement("e101101")]
		public TE101101 Item1;
		[XmlAttribute(DataType = "ID")]
		public string Id;
	}

	public enum TSTipoAmbiente
	{
		[XmlEnum("1")] Item1,
		[XmlEnum("2")] Item2
	}

	public enum ItemChoiceType
	{
		[XmlEnum("CNPJAutor")] CNPJ,
		[XmlEnum("CPFAutor")] CPF
	}

	public class TE101101
	{
		/// <summary>
		/// TE101101XDesc has one member, so xDesc is always the fixed text of its XmlEnum.
		/// </summary>
		public TE101101XDesc xDesc;
		public TSCodJustCanc cMotivo;
		public string xMotivo;
	}

	public enum TE101101XDesc
	{
		[XmlEnum("Cancelamento de NFS-e")] CancelamentodeNFSe
	}

	public enum TSCodJustCanc
	{
		[XmlEnum("1")] Item1,
		[XmlEnum("2")] Item2
	}
}
