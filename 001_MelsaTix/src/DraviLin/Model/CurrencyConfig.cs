/*
 * Holds three comma-separated lists (currency, denote and bag types) as raw strings and exposes
 * each one as a lazily split array whose first entry serves as the default. Each array is built on
 * its first read and cached in its backing field. The raw string must therefore be set before any
 * array or default property is read, and later changes to the string are not reflected. A null or
 * empty string yields a one-element array holding "", so the default properties return "" instead
 * of throwing.
 */
using System;

namespace DraviLin.Model
{
    public class CurrencyConfig
    {
        private string[] currencyTypeArray;
        private string[] denoteTypeArray;
        private string[] bagTypeArray;

        public string CurrencyTypes { get; set; }

        public string DenoteTypes { get; set; }

        public string BagTypes { get; set; }

        public string[] CurrencyTypeArray
        {
            get
            {
                // The split happens only once. For example, CurrencyTypes "USD,JMD" gives
                // ["USD","JMD"] and DefaultCurrencyType "USD". Split does not trim, so "USD, JMD"
                // keeps the leading space in " JMD".
                if (currencyTypeArray == null)
                {
                    if (!string.IsNullOrEmpty(CurrencyTypes))
                    {
                        currencyTypeArray = CurrencyTypes.Split(',');
                    }
                    else
                    {
                        currencyTypeArray = new string[] { "" };
                    }
                }
                return currencyTypeArray;
            }
        }

        public string[] BagTypeArray
        {
            get
            {
                if (bagTypeArray == null)
                {
                    if (!string.IsNullOrEmpty(BagTypes))
                    {
                        bagTypeArray = BagTypes.Split(',');
                    }
                    else
                    {
                        bagTypeArray = new string[] { "" };
                    }
                }
                return bagTypeArray;
            }
        }

        public string[] DenoteTypeArray
        {
            get
            {
                if (denoteTypeArray == null)
                {
                    if (!string.IsNullOrEmpty(DenoteTypes))
                    {
                        denoteTypeArray = DenoteTypes.Split(',');
                    }
                    else
                    {
                        denoteTypeArray = new string[] { "" };
                    }
                }
                return denoteTypeArray;
            }
        }

        public string DefaultCurrencyType
        {
            get
            {
                return CurrencyTypeArray[0];
            }
        }

        public string DefaultDenoteType
        {
            get
            {
                return DenoteTypeArray[0];
            }
        }

        public string DefaultBagType
        {
            get
            {
                return BagTypeArray[0];
            }
        }

        public CurrencyConfig()
        {
            CurrencyTypes = "";
            DenoteTypes = "";
            BagTypes = "";
        }
    }
}
