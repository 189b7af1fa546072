/*
 * One product line for a payment: SKU, name, image URL, quantity, price and tax with a tax type.
 * All numbers are nullable decimals, so absent values stay null.
 */
using CalveVia.Online.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

#pragma warning disable IDE1006

namespace CalveVia.Online.Payment.AssetPayments {
    public class Product {
        public string ProductSku { get; set; }

        public string ProductName { get; set; }

        public string ImageUrl { get; set; }

        public decimal? ProductItemsNum { get; set; }

        public decimal? ProductPrice { get; set; }

        public decimal? Tax { get; set; }

        public AssetTaxType? TaxType { get; set; }
    }
}
