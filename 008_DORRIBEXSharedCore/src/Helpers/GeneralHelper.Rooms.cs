using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static partial class GeneralHelper
    {
        /// <summary>
        /// Reads typed text such as "5*4*2.5" (or "5x4x2.5") as the product of its numbers, so a
        /// volume or area can be entered as its dimensions. NaN when a factor is not a number.
        /// </summary>
        public static float GetProduct(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return float.NaN;
            var product = 1f;
            foreach (var factor in text.Split('*', 'x', 'X', '×'))
            {
                if (!float.TryParse(factor.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var value))
                    return float.NaN;
                product *= value;
            }
            return product;
        }

        /// <summary>
        /// The next free room id: one more than the highest numeric room name, "1" for none.
        /// </summary>
        public static string GetNextRoomId(IEnumerable<string> roomNames)
        {
            var ids = roomNames.Select(n => int.TryParse(n, out var id) ? id : 0);
            var next = ids.DefaultIfEmpty(0).Max() + 1;
            return next.ToString(CultureInfo.InvariantCulture);
        }
    }
}
