// Name of Module this debug file supports
namespace Proxy
{
    public static class Debug
    {
        /// <summary>
        /// Logger shared by this module; every entry is tagged "Master".
        /// </summary>
        public static Proxy.Mono.Utility.PrxLog.Logger Log = new Proxy.Mono.Utility.PrxLog.Logger("Master");
    }
}
