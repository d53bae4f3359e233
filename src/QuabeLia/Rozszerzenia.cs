using System.Linq;
using System.Text;
using InsERT.Mox.BusinessObjects;
using InsERT.Mox.ObiektyBiznesowe;
using InsERT.Mox.Validation;

namespace QuabeLia;

/// <summary>
/// Pomocnicze operacje na bladach z walidatora.
/// </summary>
public static class Rozszerzenia
{
    /// <summary>
    /// Skleja wszystkie bledy (z uwzglednieniem bledow w innych obiektach biznesowych uczestniczacych w tej samej transakcji).
    /// </summary>
    public static string PodajBledy(this IObiektBiznesowy obiektBiznesowy)
    {
        // The primary object's errors come first; the other participants follow in the order the
        // unit of work lists them.
        StringBuilder builder = new StringBuilder();
        DopiszBledy(builder, (IBusinessObject)obiektBiznesowy);
        // Reference comparison skips the object itself so its errors are not appended twice.
        foreach (var item in ((IGetUnitOfWork)obiektBiznesowy).UnitOfWork.Participants.OfType<IBusinessObject>().Where(bo => bo != obiektBiznesowy))
        {
            DopiszBledy(builder, item);
        }

        return builder.ToString().TrimEnd();
    }

    private static void DopiszBledy(StringBuilder sb, IBusinessObject? obiektBiznesowy)
    {
        if (obiektBiznesowy == null)
        {
            return;
        }

        foreach (var encjaZBledami in obiektBiznesowy.InvalidData)
        {
            foreach (var error in encjaZBledami.Errors)
            {
                sb.Append(error.ToString());
                // Each message ends its own line, so consecutive messages stay apart.
                sb.AppendLine(" na encjach:" + encjaZBledami.GetType().Name);
            }

            foreach (var bladNaPolach in encjaZBledami.MemberErrors)
            {
                sb.Append(bladNaPolach.Key.ToString());
                sb.Append("\nNa polach: ");
                sb.AppendLine(string.Join(
                    ", ",
                    bladNaPolach.Select(b => encjaZBledami.GetType().Name + ": " + b)));
            }
        }
    }
}
