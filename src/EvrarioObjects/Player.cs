/*
 * Fills a player document from a server hash: the id through the base mapping, the country, and an
 * array of Acquisition records, each parsed as its own mapped object. The finders search that
 * array, and GenerateHashTable turns one record back into a hash.
 */
using System;
using System.Collections;
using Evrario;

namespace EvrarioObjects
{
    /// <summary>
    /// The player document on the game server, with the install attributions recorded for it.
    /// </summary>
    public class Player : ServerObjectDocument
    {
        private const string STATUS_ORGANIC = "Organic";

        public string country;
        public Acquisition[] acquisition;

        public class Acquisition : ServerObjectBase
        {
            public string status;
            public string source;
            public string campaign;
            public string sourceHash;
            public string campaignHash;

            protected override void AddMappings()
            {
                AddMapping("status", () => status);
                AddMapping("source", () => source);
                AddMapping("campaign", () => campaign);
                AddMapping("source_hash", () => sourceHash);
                AddMapping("campaign_hash", () => campaignHash);
            }

            /// <summary>
            /// With includeEmpty false, null or empty fields are left out: status "Organic" with
            /// only source set gives a table of two keys.
            /// </summary>
            public Hashtable GenerateHashTable(bool includeEmpty)
            {
                Hashtable table = new Hashtable();
                Add(table, "status", status, includeEmpty);
                Add(table, "source", source, includeEmpty);
                Add(table, "campaign", campaign, includeEmpty);
                Add(table, "source_hash", sourceHash, includeEmpty);
                Add(table, "campaign_hash", campaignHash, includeEmpty);
                return table;
            }

            private static void Add(Hashtable table, string key, string value, bool includeEmpty)
            {
                if (includeEmpty || !string.IsNullOrEmpty(value))
                {
                    table.Add(key, value);
                }
            }
        }

        protected override void AddMappings()
        {
            // Keeps the id mapping from ServerObjectDocument alongside the player's own keys.
            base.AddMappings();
            AddMapping("country", () => country);
            AddMapping("acquisition", () => acquisition);
        }

        public Acquisition GetOrganicAcquisition()
        {
            // acquisition stays null when the document lacks the key or holds null; Array.Find
            // returns the first match or null.
            return acquisition == null ? null : Array.Find(acquisition, item => item.status == STATUS_ORGANIC);
        }

        public Acquisition GetAcquisitionWithCampaignHash(string campaignHash)
        {
            // A null campaignHash matches the first record whose hash is also null.
            return acquisition == null ? null : Array.Find(acquisition, item => item.campaignHash == campaignHash);
        }
    }
}
