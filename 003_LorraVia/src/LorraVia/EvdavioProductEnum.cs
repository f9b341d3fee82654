/*
 * Four product identifiers, numbered 0 (BTC4148) to 3 (BQC4149).
 */
namespace LorraVia
{
    public enum EvdavioProductEnum
    {
        BTC4148,
        BQC4148,
        BTC4149,
        BQC4149
    }
}
