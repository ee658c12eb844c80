/*
 * Immutable value holding what one scrap-collected card displays, fixed by the constructor; body
 * entries also carry a player name.
 */
namespace SYVADEX
{
    internal readonly struct ScrapCollectedCardItem
    {
        internal ScrapCollectedCardItem(string itemName, int scrapValue, bool twoHanded,
            bool isBody, string bodyPlayerName)
        {
            ItemName = itemName;
            ScrapValue = scrapValue;
            TwoHanded = twoHanded;
            IsBody = isBody;
            BodyPlayerName = bodyPlayerName;
        }

        internal string ItemName { get; }
        internal int ScrapValue { get; }
        internal bool TwoHanded { get; }
        internal bool IsBody { get; }
        internal string BodyPlayerName { get; }
    }
}
