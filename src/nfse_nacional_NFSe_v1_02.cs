// Classes do leiaute nacional da NFS-e (v1.02), na forma das geradas pelo xsd, só com os membros que as consultas leem.
using System.Xml.Serialization;

namespace nfse_nacional_NFSe_v1_02
{
	[XmlRoot("NFSe", Namespace = "http://www.sped.fazenda.gov.br/nfse", IsNullable = false)]
	public class TCNFSe
	{
		public TCInfNFSe infNFSe;
	}

	public class TCInfNFSe
	{
		public string nNFSe;
		public string dhProc;
		public TCDPS DPS;
		[XmlAttribute(DataType = "ID")]
		public string Id;
	}

	public class TCDPS
	{
		public TCInfDPS infDPS;
	}

	public class TCInfDPS
	{
		public string serie;
		public string nDPS;
		public TCInfoPrestador prest;
	}

	public class TCInfoPrestador
	{
		public TCRegTrib regTrib;
	}

	public class TCRegTrib
	{
		public TSOpSimpNac opSimpNac;
	}

	public enum TSOpSimpNac
	{
		[XmlEnum("1")] Item1,
		[XmlEnum("2")] Item2,
		[XmlEnum("3")] Item3
	}

	public enum TSUF
	{
		AC, AM, AP, BA, CE, DF, ES, GO, MA, MG, MS, MT, PA, PB, PE, PI, PR, RJ, RN, RO, RR, RS, SC, SE, SP, TO
	}
}
