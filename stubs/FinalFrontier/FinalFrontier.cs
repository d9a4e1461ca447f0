// Small working replacement for the Final Frontier add-on (not the add-on itself): a ribbon pool
// that serves one ribbon object per code, and an interface that records each kerbal's ribbons.
using System.Collections.Generic;

namespace Nereid.FinalFrontier
{
    public class Ribbon
    {
        public readonly string code;

        public Ribbon(string code)
        {
            this.code = code;
        }

        public override string ToString() => code;
    }

    public class RibbonPool
    {
        private static readonly RibbonPool instance = new RibbonPool();
        private readonly Dictionary<string, Ribbon> ribbons = new Dictionary<string, Ribbon>();

        public static RibbonPool Instance() => instance;

        /// <summary>The same ribbon object every time for one code.</summary>
        public Ribbon GetRibbonForCode(string code)
        {
            if (!ribbons.TryGetValue(code, out Ribbon ribbon)) ribbons[code] = ribbon = new Ribbon(code);
            return ribbon;
        }
    }

    public class ExternalInterface
    {
        private static readonly Dictionary<ProtoCrewMember, List<object>> awarded = new Dictionary<ProtoCrewMember, List<object>>();

        public void AwardRibbonToKerbal(object ribbon, ProtoCrewMember kerbal)
        {
            if (!awarded.ContainsKey(kerbal)) awarded[kerbal] = new List<object>();
            awarded[kerbal].Add(ribbon);
        }

        public bool IsRibbonAwardedToKerbal(object ribbon, ProtoCrewMember kerbal)
        {
            return awarded.ContainsKey(kerbal) && awarded[kerbal].Contains(ribbon);
        }
    }
}
