/*
 * Plain data classes that hold blockchain query results: the assets in a wallet, transactions with
 * their inputs, outputs and per-unit amounts, and an address record with its stake address.
 * Quantities are kept as strings, as they are received.
 */
namespace IxvoVo.Aquarium
{
    public class assetinfo
    {
        public string unit;
        public string asset;
        public string quantity;

        /// <summary>
        /// Counts failed metadata lookups for this asset; UIManager.AssetFailed stops retrying
        /// after five.
        /// </summary>
        public int retries;

        /// <summary>
        /// Returns asset when it is set and unit otherwise, so callers can use one key whichever
        /// field the result filled.
        /// </summary>
        public string id
        {
            get
            {
                return asset != null ? asset : unit;
            }
        }

        public assetinfo()
        {
            retries = 0;
        }
    }

    public class transaction
    {
        public string hash { get; set; }
        public input[] inputs { get; set; }
        public output[] outputs { get; set; }
    }

    public class input
    {
        public string address { get; set; }
        public amount[] amount { get; set; }
        public string tx_hash { get; set; }
        public int output_index { get; set; }
        public bool collateral { get; set; }
        public object data_hash { get; set; }
    }

    public class amount
    {
        public string unit { get; set; }
        public string quantity { get; set; }
    }

    public class output
    {
        public string address { get; set; }
        public amount[] amount { get; set; }
        public int output_index { get; set; }
        public object data_hash { get; set; }
    }

    public class address
    {
        public string stake_address;
    }
}
