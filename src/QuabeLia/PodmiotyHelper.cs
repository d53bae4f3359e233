/*
 * Reads party data through the IPodmioty object that the constructor fetches once from the
 * NexoHelper's Sfera, so that Sfera must already be running. Podmiot_PodajNIP returns "" when no
 * own company is found.
 */
using InsERT.Moria.Klienci;
using InsERT.Moria.ModelDanych;
using InsERT.Mox.ObiektyBiznesowe;
namespace QuabeLia
{
    public class PodmiotyHelper
    {
        private readonly IPodmioty podmiotyManager;

        public PodmiotyHelper(NexoHelper nexoHelperCore)
        {
            podmiotyManager = nexoHelperCore.Sfera.PodajObiektTypu<IPodmioty>();
        }        

        public string Podmiot_PodajNIP()
        {
            IMojaFirma? mojaFirma = podmiotyManager.ZnajdzMojaFirme();

            if (mojaFirma is not null)
            {
                return mojaFirma.Dane.NIPSformatowany;
            }

            return "";
        }
    }
}
