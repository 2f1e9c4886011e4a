/*
 * Splits a Guid array into consecutive chunks of at most 2000 elements and keeps the original
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravidor.DalLinq
{
    public static class GuidArraySplitter
    {
        /// <summary>
        /// If there are more than 2000 items, split them into batches of 2000 items.
        /// </summary>
        /// <param name="guids"></param>
        /// <returns></returns>
        public static List<Guid[]> SplitIfGT2000(Guid[] guids)
        {
            // An array of up to 2000 elements comes back as a one-element list that holds the same
            // array instance, not a copy. That includes an empty array. A null array throws when
            // Length is read.
            if (guids.Length <= 2000)
            {
                List<Guid[]> guidGroups = new List<Guid[]>();
                guidGroups.Add(guids);
                return guidGroups;
            }

            List<Guid[]> splitGuidGroups = new List<Guid[]>();
            List<Guid> currentGuidGroup = new List<Guid>();
            for (int i = 0; i < guids.Length; i++)
            {
                currentGuidGroup.Add(guids[i]);
                // A chunk is closed as soon as it reaches 2000. For example, 4500 guids give
                // chunks of 2000, 2000 and 500, and 4000 guids leave nothing over for the check
                // below.
                if (currentGuidGroup.Count >= 2000)
                {
                    splitGuidGroups.Add(currentGuidGroup.ToArray());
                    currentGuidGroup.Clear();
                }
            }

            if(currentGuidGroup.Count > 0)
                splitGuidGroups.Add(currentGuidGroup.ToArray());

            return splitGuidGroups;
        }
    }
}
