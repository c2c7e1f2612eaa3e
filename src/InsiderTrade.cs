/*
 * Holds one insider transaction as InsidersManager fills it from a server row, with enums for the
 * coded fields.
 */
using System;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// One insider transaction, as reported by the server.
    /// </summary>
    public class InsiderTrade
    {
        public string Symbol { get; set; }

        /// <summary>
        /// Left at DateTime.MinValue when the DATE text does not parse.
        /// </summary>
        public DateTime Date { get; set; }

        public string FilerName { get; set; }

        public string Relationship { get; set; }

        public InsiderRelationshipType RelationshipType { get; set; }

        public InsiderTransactionType TransactionType { get; set; }

        public InsiderOwnershipType OwnershipType { get; set; }

        public InsiderFormType FormType { get; set; }

        public double? PriceFrom { get; set; }

        public double? PriceTo { get; set; }

        public int? Shares { get; set; }

        public int? TotalSharesOwned { get; set; }

        /// <summary>
        /// Unknown is the first member, and so the default, in each enum here; it is also what
        /// InsidersManager gives for a missing or unmapped code.
        /// </summary>
        public enum InsiderFormType
        {
            Unknown,
            Form3,
            Form4,
            Form4Option,
        }

        public enum InsiderOwnershipType
        {
            Unknown,
            Direct,
            Indirect,
        }

        public enum InsiderRelationshipType
        {
            Unknown,
            BeneficialOwner10Percent,
            Director,
            Officer,
            Other,
        }

        public enum InsiderTransactionType
        {
            Unknown,
            Buy,
            Sell,
            AcquisitionNonOpenMarket,
            DispositionNonOpenMarket,
            AutomaticBuy,
            AutomaticSell,
            DividendReinvestment,
            OptionExecute,
        }
    }
}
