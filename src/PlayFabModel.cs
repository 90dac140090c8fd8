/*
 * Models for the asset metadata and account data that are saved as configuration. UIManager
 * deserializes each asset's metadata JSON into either a fishassetcontents, when its policy_id
 * matches the fish policy, or an externalassetcontents. A wallet groups both lists under a stake
 * key, and an account holds its wallets. The derived properties (name, fishname, AssetCount) work
 * out display text and counts from these fields and are never stored as data of their own.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace IxvoVo.Aquarium
{
    public class externalassetcontents
    {
        public string asset { get; set; }
        public string policy_id { get; set; }
        public string asset_name { get; set; }
        public string fingerprint { get; set; }
        public string quantity { get; set; }
        public string initial_mint_tx_hash { get; set; }
        public int mint_or_burn_count { get; set; }
        public object onchain_metadata { get; set; }
        public object metadata { get; set; }

        /// <summary>
        /// Pulls a display name out of the raw metadata text without parsing the JSON. When
        /// Json.NET fills an object-typed property it gives a JObject, and that JObject's ToString
        /// writes indented pairs such as "name": "Foo". The offsets skip the key, the colon, the
        /// space and the opening quote: "\"name\":" is 7 characters, so index + 9 lands on F. The
        /// text is then cut at the next quote, giving Foo.
        /// </summary>
        public string name
        {
            get
            {
                string name = null;
                if(onchain_metadata != null)
                {
                    string metadata = onchain_metadata.ToString();
                    // For this policy the name is built as collection/track name. If there is no
                    // collection key, name stays null, and concatenating null yields an empty
                    // string, so the result begins with "/".
                    if(policy_id == "c0c34da81efaa0c284e73fd89c6a8cf785116addd49befe7d96a0c24")
                    {
                        int index = metadata.IndexOf("\"collection\":");
                        if(index > -1)
                        {
                            name = metadata.Substring(index + 15);
                            int endofname = name.IndexOf("\"");
                            name = name.Substring(0, endofname);
                        }
                        // "\"track name\":" is 13 characters, the same length as the collection
                        // key, so both use index + 15.
                        index = metadata.IndexOf("\"track name\":");
                        if (index > -1)
                        {
                            string trackname = metadata.Substring(index + 15);
                            int endofname = trackname.IndexOf("\"");
                            trackname = trackname.Substring(0, endofname);
                            name = name + "/" + trackname;
                        }
                    }
                    else if (!String.IsNullOrWhiteSpace(metadata))
                    {
                        int index = metadata.IndexOf("\"name\":");
                        if(index > -1)
                        {
                            name = metadata.Substring(index + 9);
                            int endofname = name.IndexOf("\"");
                            name = name.Substring(0, endofname);
                        }
                    }
                    
                }
                // Stays null when there is no metadata or when no matching key is found.
                return name;
            }
        }
    }

    public class fishassetcontents
    {
        public string asset { get; set; }
        public string policy_id { get; set; }
        public string asset_name { get; set; }
        public string fingerprint { get; set; }
        public string quantity { get; set; }
        public string initial_mint_tx_hash { get; set; }
        public int mint_or_burn_count { get; set; }
        public fish_onchain_metadata onchain_metadata { get; set; }
        public object metadata { get; set; }

        /// <summary>
        /// A computed label, kept out of serialized JSON by JsonIgnore. For one policy it joins
        /// Species and Rarity, for example "Clownfish - Rare". For a second policy it returns the
        /// metadata name. For any other policy it returns null. Both named cases dereference
        /// onchain_metadata, so it must be present.
        /// </summary>
        [JsonIgnore]
        public string fishname
        {
            get
            {
                switch(policy_id)
                {
                    case "c16777d742784b7acd3940e0356596d313e141200fe8e48c8df16ba7":
                        return onchain_metadata.Species + " - " + onchain_metadata.Rarity;
                    case "c4ba3b82dd65f14419793e360795bfafa0a02aa1fd509baa2085ce68":
                        return onchain_metadata.name;
                }
                return null;
            }
        }
    }

    public class fish_onchain_metadata
    {
        public string name { get; set; }
        public string image { get; set; }
        public string[] Artist { get; set; }
        public string Rarity { get; set; }
        public string Series { get; set; }
        public string Temper { get; set; }
        public string source { get; set; }
        public string Species { get; set; }
        public string copyright { get; set; }
        public string mediatype { get; set; }
        public string[] publisher { get; set; }
    }

    [Serializable]
    public class account
    {
        [SerializeField]
        public List<wallet> wallets { get; set; }
        [SerializeField]
        public string username { get; set; }
        /// <summary>
        /// Creates the list up front, so a new account can take wallets straight away.
        /// </summary>
        public account()
        {
            wallets = new List<wallet>();
        }
    }

    [Serializable]
    public class wallet
    {
        [SerializeField]
        public string stake { get; set; }
        [SerializeField]
        public List<fishassetcontents> fishassets { get; set; }
        [SerializeField]
        public List<externalassetcontents> externalassets { get; set; }

        /// <summary>
        /// Counts every fish asset but only those external assets whose policy_id is one of the two
        /// listed. For example, 3 fish plus 5 externals, of which 2 match, gives 5. AssignWallets
        /// shows this figure next to the raw total of NFTs.
        /// </summary>
        public int AssetCount
        {
            get
            {
                return fishassets.Count() + externalassets.Where(ea => ea.policy_id == "c0c34da81efaa0c284e73fd89c6a8cf785116addd49befe7d96a0c24" ||
                                                                                          ea.policy_id == "00b61eb000ed0e297b9136267d72008183569d548e8a5ce0e5eeca00").Count();
            }
        }

        /// <summary>
        /// Both lists start empty and not null, which AssetCount and the asset processing in
        /// UIManager rely on.
        /// </summary>
        public wallet()
        {
            fishassets = new List<fishassetcontents>();
            externalassets = new List<externalassetcontents>();
        }
    }
}
