/*
 * Holds one check line for XML serialization and for the store via IStoreable. Each quantity or
 * money value is kept twice: a decimal marked XmlIgnore for arithmetic, and a string property the
 * serializer uses, which parses on set and prints in invariant culture on get. COST can be derived
 * from the amount and a price, so set those before COST is first read.
 */
using System.Xml.Serialization;
using System;
using System.Linq;
using System.Xml;
using System.Globalization;

namespace Logic.POSTerminal
{
	public class CHECKBODY : Core.DataIO.IStoreable
	{
		/// <summary>
		/// A plain field rather than a property, so the AMOUNT setter can pass it straight to
		/// TryParse as the out target.
		/// </summary>
		[XmlIgnore]
		public decimal _AMOUNT;
		[XmlIgnore]
		public decimal _PRICE { set; get; }
		[XmlIgnore]
		public decimal _PRICECHECK { set; get; }
		[XmlIgnore]
		public decimal _COST { set; get; }
		[XmlAttribute("ROWNUM")]
		public int ROWNUM { set; get; }

		public string CODE { set; get; }
		public string BARCODE { set; get; }
		public string UKTZED { set; get; }
		public string DKPP { set; get; }
		public string NAME { set; get; }
		public string UNITCD { set; get; }
		public string UNITNM { set; get; }
		public string AMOUNT
		{
			set
			{
				// Ukrainian culture is tried first, so "1,5" reads as 1.5. If that fails, US
				// culture is tried. If both fail, TryParse leaves 0, so null or unreadable text
				// never throws.
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out _AMOUNT))
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out _AMOUNT);
			}
			// Three decimals with a dot, so 2 prints as "2.000".
			get => _AMOUNT.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
			}
		public string PRICE { set
			{
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var n))
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out n);
				_PRICE = n;
			}
			get => _PRICE.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
			}
		public string PRICECHECK { set
			{
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var n))
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out n);
				_PRICECHECK = n;
			}
			get => _PRICECHECK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
			}
		public string LETTERS { set; get; }
		public string COST { set
			{
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var n))
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out n);
				_COST = n;
			}
			get
			{
				// A zero cost, whether stored or never set, becomes the amount times the check
				// price, or the plain price when the check price is not positive. The result is
				// rounded half away from zero and cached in _COST: 1.5 × 3.33 = 4.995 gives 5.00.
				if (_COST == 0)
					_COST = (Math.Round(_AMOUNT * (_PRICECHECK > 0 ? _PRICECHECK : _PRICE), 2, MidpointRounding.AwayFromZero));
					return _COST.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
			}
			}
		[XmlArray("EXCISELABELS")]
		[XmlArrayItem(ElementName = "ROW")]
		public EXCISELABELS[] EXCISELABELS { get; set; }

		[XmlIgnore]
		public bool ExciseLabelNotEmpty { set; get; }
		[XmlIgnore]
		public string ExciseLabel
		{
			get => (EXCISELABELS == null || EXCISELABELS.Length == 0 ? "" : this.EXCISELABELS[0].EXCISELABEL);
			set
			{
				// With no array, a one-element array is created; otherwise only the first label
				// changes and any further rows stay as they are.
				if (EXCISELABELS == null || EXCISELABELS.Length == 0)
				{
					this.EXCISELABELS = new EXCISELABELS[1];
					this.EXCISELABELS[0] = new EXCISELABELS
					{
						EXCISELABEL = value,
					};
				}
				else
					this.EXCISELABELS[0].EXCISELABEL = value;
			}
		}

		[XmlIgnore]
		public string LETTER { set; get; }
		[XmlIgnore]
		public decimal LETTER_PRC { set; get; } 
		[XmlIgnore]
		public string LETTEREXCISE { set; get; }
		[XmlIgnore]
		public decimal LETTEREXCISE_PRC { set; get; }
		public string RECIPIENTNM { get; set; }
		public string RECIPIENTIPN { get; set; }
		public string COMMENT { get; set; }
		[XmlIgnore]
		public string PayPurpose { get; set; }

		[XmlIgnore]
		[Core.Common.JSON.Ignore]
		public Core.DataIO.StoreItem Item => new Core.DataIO.StoreItem { data = this, ID = idData, RDT = new DateTime(), RTYPE = Core.StoreType.CheckBodyParam };
		[XmlIgnore]
		public long idData;
	}
}
