// Stand-in for the tax service's fiscal server: its registry of taxpayers, their outlets, the
// outlets' registers and the cashiers, read from a JSON data file (registry.json beside the program).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace FiscalServer
{
    public class Registry
    {
        [JsonProperty("taxpayers")]
        public List<Taxpayer> Taxpayers { get; set; } = new List<Taxpayer>();

        public static Registry Load(string path) =>
            JsonConvert.DeserializeObject<Registry>(File.ReadAllText(path));

        public IEnumerable<(Taxpayer Payer, Outlet Outlet, RegisterInfo Register)> AllRegisters() =>
            from p in Taxpayers from o in p.Outlets from r in o.Registers select (p, o, r);

        public (Taxpayer Payer, Outlet Outlet, RegisterInfo Register) FindRegister(long numFiscal) =>
            AllRegisters().FirstOrDefault(x => x.Register.NumFiscal == numFiscal);

        /// <summary>The signer's cashier entry for a register, or null when the signer is no cashier of it.</summary>
        public Cashier FindCashier(Taxpayer payer, long numFiscal, string tin) =>
            payer?.Cashiers.FirstOrDefault(c => c.Tin == tin && c.Registers.Contains(numFiscal));
    }

    public class Taxpayer
    {
        [JsonProperty("tin")] public string Tin { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("ipn")] public string Ipn { get; set; }
        [JsonProperty("outlets")] public List<Outlet> Outlets { get; set; } = new List<Outlet>();
        [JsonProperty("cashiers")] public List<Cashier> Cashiers { get; set; } = new List<Cashier>();
    }

    /// <summary>An outlet, with the fields of the app's TaxObjectItem.</summary>
    public class Outlet
    {
        [JsonProperty("entity")] public long Entity { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("address")] public string Address { get; set; }
        [JsonProperty("orgname")] public string OrgName { get; set; }
        [JsonProperty("tin")] public string Tin { get; set; }
        [JsonProperty("ipn")] public string Ipn { get; set; }
        [JsonProperty("registers")] public List<RegisterInfo> Registers { get; set; } = new List<RegisterInfo>();
    }

    public class RegisterInfo
    {
        [JsonProperty("numfiscal")] public long NumFiscal { get; set; }
        [JsonProperty("numlocal")] public long NumLocal { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("closed")] public bool Closed { get; set; }
        [JsonProperty("offline")] public bool Offline { get; set; }
    }

    /// <summary>A cashier, known by the personal tax number (TINUA-) in the key's certificate.</summary>
    public class Cashier
    {
        [JsonProperty("tin")] public string Tin { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("chief")] public bool Chief { get; set; }
        [JsonProperty("registers")] public List<long> Registers { get; set; } = new List<long>();
    }
}
