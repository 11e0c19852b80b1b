/*
 * Holds the settings of a payment device as plain properties that a property grid edits and that
 * XmlSerializer and Json.NET persist. The attributes on each property set its localized label,
 * category, description, order and visibility in the grid. Several setters clamp or truncate input
 * so the stored values stay within fixed limits. IsPossible tells callers which bank-service
 * operations are supported, and Refresh raises AfterRefresh for listeners. Clone makes a shallow
 * copy, so the copy shares reference-typed state with the original.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Galviren.Devices.PayOnepos.Models;
using Galviren.Devices.PayOnepos.Properties;
using Galviren.UI;
using Tools.ComponentModel.Design;
using Operation = Galviren.UI.Operation;

// ReSharper disable once CheckNamespace
namespace Galviren.Devices.PayOnepos
{
    public class ConfigPayOnepos : BindableBase, IConfigDevice, ICloneable, IDynamicAttributeManager
    {
        /// <summary>
        /// Matches 0 to 16 ASCII letters or digits. CurrencyCode checks its value only after
        /// cutting it to three characters, so the 16-character bound never comes into play there.
        /// </summary>
        private string regexID = "^[0-9A-Za-z]{0,16}$";
        private string terminalID = string.Empty;
        private string merchantID = string.Empty;
        private string serialNo = string.Empty;
        /// <summary>
        /// Chosen once from Core.Country when the object is built, so a later country change does
        /// not affect an existing instance, unlike UILanguage, whose default is derived on every
        /// read.
        /// </summary>
        private string currencyCode = Core.Country.IsCZ ? "CZK" : "EUR";
        private int checkLine = 25;
        private int serviceStartWait = 5;
        private int maxWaitTransact = 180;
        private bool printMerchant = true;
        private string printMerchantCodes = string.Empty;
        private PtcPrintCustomer printCustomer = PtcPrintCustomer.Send;
        private bool printCustomerSimple = true;
        private string printCustomerCodes = string.Empty;
        private int normalLineLength = 32;
        private string storeName = string.Empty;
        private string storeAddress = string.Empty;
        private string storeCity = string.Empty;
        /// <summary>
        /// Stays null until UILanguage is assigned, which lets the getter fall back to a default
        /// based on the country.
        /// </summary>
        private Language? language;
        private bool readConfig = true;
        private bool askForTip;
        private bool setConfigDefaults;
        /// <summary>
        /// Internal, and excluded from XML and JSON by the attributes on the public property, so a
        /// deserialized instance keeps the object created by this initializer.
        /// </summary>
        internal DynamicAttributeManager dynamicAttributeManager = new DynamicAttributeManager();

        /// <summary>
        /// LocalizedCategoryAttribute puts these in front of the translated category names, so the
        /// basic category ("1. …") sorts ahead of the print category ("2. …") when categories are
        /// ordered by name.
        /// </summary>
        public const string BasicCategoryNumber = "1.";
        public const string CategoryPrintNumber = "2.";
        /// <summary>
        /// Hidden from the grid by Browsable(false), but XmlSerializer and Json.NET still write it,
        /// and the setter stores any value unchecked.
        /// </summary>
        [LocalizedDisplayNameAttribute("PayConfigTerminalID", typeof(PayOneposResources))]
        [OrderProperty(4)]
        [LocalizedCategoryAttribute(BasicCategoryNumber, "PayConfigBasicCategory", typeof(PayOneposResources))]
        [LocalizedDescriptionAttribute("PayConfigTerminalIDDesc", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(false)]
        public string TerminalID
        {
            get => terminalID;
            set => terminalID = value;
        }

        [LocalizedDisplayNameAttribute("PayConfigMerchantID", typeof(PayOneposResources))]
        [OrderProperty(4)]
        [LocalizedCategoryAttribute(BasicCategoryNumber, "PayConfigBasicCategory", typeof(PayOneposResources))]
        [LocalizedDescriptionAttribute("PayConfigMerchantIDDesc", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(false)]
        public string MerchantID
        {
            get => merchantID;
            set => merchantID = value;
        }

        /// <summary>
        /// XmlIgnore keeps the serial number out of XML, but it has no JsonIgnore, so JSON output
        /// still contains it. It is also hidden from the grid.
        /// </summary>
        [XmlIgnore]
        [System.ComponentModel.Browsable(false)]
        public string SerialNo
        {
            get => serialNo;
            set => serialNo = value;
        }


        [LocalizedDisplayNameAttribute("PayConfigMena", typeof(PayOneposResources))]
        [OrderProperty(6)]
        [LocalizedCategoryAttribute(BasicCategoryNumber, "PayConfigBasicCategory", typeof(PayOneposResources))]
        [LocalizedDescriptionAttribute("PayConfigMenaDesc", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(true)]
        public string CurrencyCode
        {
            get => currencyCode;
            set
            {
                // Keeps at most the first three characters, so "EURO" becomes "EUR". The value
                // must not be null, because its Length is read before anything else.
                currencyCode = value.Length <= 3 ? value : value.Substring(0, 3);
                // If what is left contains anything but letters and digits, the code is cleared
                // rather than rejected: "E-R" becomes an empty string. An empty input matches the
                // pattern and stays empty.
                if (!Regex.Match(currencyCode, regexID, RegexOptions.IgnoreCase).Success)
                {
                    currencyCode = string.Empty;
                }
            }
        }

        /// <summary>
        /// DefaultValue(25) matches the field initializer. XmlSerializer omits a value equal to
        /// DefaultValue, so change both together, or a saved 25 would reload as the new initializer
        /// value. The same applies to every DefaultValue below.
        /// </summary>
        [LocalizedDisplayNameAttribute("PayConfigCheckLine", typeof(PayOneposResources))]
        [OrderProperty(10)]
        [LocalizedCategoryAttribute(BasicCategoryNumber, "PayConfigBasicCategory", typeof(PayOneposResources))]
        [LocalizedDescriptionAttribute("PayConfigCheckLineDesc", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue(25)]
        public int CheckLine
        {
            get => checkLine;
            set => checkLine = value;
        }


        /// <summary>
        /// Uses the two-string LocalizedCategory constructor with no resource type. That path still
        /// resolves through PayOneposResources, so this property lands in the same category as the
        /// others.
        /// </summary>
        [LocalizedDisplayNameAttribute("PayConfigServiceStartWait", typeof(PayOneposResources))]
        [LocalizedDescriptionAttribute("PayConfigServiceStartWaitDesc", typeof(PayOneposResources))]    [OrderProperty(580)]
        [LocalizedCategory(BasicCategoryNumber, "PayConfigBasicCategory")]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DefaultValue(5)]
        public int ServiceStartWait
        {
            get => serviceStartWait;
            set => serviceStartWait = value;
        }


        /// <summary>
        /// Has no DefaultValue, so XmlSerializer always writes whatever the getter returns at that
        /// moment.
        /// </summary>
        [LocalizedDisplayNameAttribute("PayConfigUILanguage", typeof(PayOneposResources))]
        [OrderProperty(400)]
        [LocalizedDescriptionAttribute("PayConfigUILanguageDesc", typeof(PayOneposResources))]
        [LocalizedCategoryAttribute(CategoryPrintNumber, "PayTermCategoryPrint", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(true)]
        public Language UILanguage
        {
            // Until a value is set, the default is recomputed from Core.Country on every read: cz
            // when IsCZ is true, sk otherwise. Saving writes that derived value, so after a reload
            // it becomes an explicit, fixed setting.
            get => language ?? (Core.Country.IsCZ ?Language.cz : Language.sk);
            set => language = value;
        }

        [LocalizedDisplayNameAttribute("PayConfigTransactionWait", typeof(PayOneposResources))]
        [OrderProperty(400)]
        [LocalizedCategoryAttribute(BasicCategoryNumber, "PayConfigBasicCategory", typeof(PayOneposResources))]
        [LocalizedDescriptionAttribute("PayConfigTransactionWaitDesc", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue(180)]
        public int MaxWaitTransact
        {
            get => maxWaitTransact;
            set
            {
                maxWaitTransact = value;
                // Values outside 5 to 300 are replaced by the default 180 rather than moved to the
                // nearest bound. Both 4 and 400 become 180, while 5 and 300 are kept.
                if (maxWaitTransact < 5 || maxWaitTransact > 300)
                {
                    maxWaitTransact = 180;
                }
            }
        }


        [LocalizedDisplayNameAttribute("PayConfigAskTip", typeof(PayOneposResources))]
        [OrderProperty(410)]
        [LocalizedCategoryAttribute(BasicCategoryNumber, "PayConfigBasicCategory", typeof(PayOneposResources))]
        [LocalizedDescriptionAttribute("PayConfigAskTipDesc", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(false)]
        public bool AskForTip
        {
            get => askForTip;
            set => askForTip = value;
        }



        [LocalizedDisplayNameAttribute("PayConfigPrintMerchant", typeof(PayOneposResources))]
        [OrderProperty(560)]
        [LocalizedDescriptionAttribute("PayConfigPrintMerchantDesc", typeof(PayOneposResources))]
        [LocalizedCategoryAttribute(CategoryPrintNumber, "PayTermCategoryPrint", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue(true)]
        public bool PrintMerchant
        {
            get => printMerchant;
            set => printMerchant = value;
        }


        [LocalizedDisplayNameAttribute("PayConfigPrintMerchantCode", typeof(PayOneposResources))]
        [OrderProperty(561)]
        [LocalizedDescriptionAttribute("PayConfigPrintMerchantCodeDesc", typeof(PayOneposResources))]
        [LocalizedCategoryAttribute(CategoryPrintNumber, "PayTermCategoryPrint", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue("")]
        public string PrintMerchantCodes
        {
            get => printMerchantCodes;
            set => printMerchantCodes = value;
        }


        /// <summary>
        /// An enum with no DefaultValue, so XmlSerializer always writes it, including the initial
        /// Send.
        /// </summary>
        [LocalizedDisplayNameAttribute("PayConfigPrintCustomer", typeof(PayOneposResources))]
        [OrderProperty(570)]
        [LocalizedDescriptionAttribute("PayConfigPrintCustomerDesc", typeof(PayOneposResources))]
        [LocalizedCategoryAttribute(CategoryPrintNumber, "PayTermCategoryPrint", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(true)]
        public PtcPrintCustomer PrintCustomer
        {
            get => printCustomer;
            set => printCustomer = value;
        }


        [LocalizedDisplayNameAttribute("PayConfigPrintCustomerSimple", typeof(PayOneposResources))]
        [OrderProperty(560)]
        [LocalizedDescriptionAttribute("PayConfigPrintCustomerSimpleDesc", typeof(PayOneposResources))]
        [LocalizedCategoryAttribute(CategoryPrintNumber, "PayTermCategoryPrint", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue(true)]
        public bool PrintCustomerSimple
        {
            get => printCustomerSimple;
            set => printCustomerSimple = value;
        }


        /// <summary>
        /// Unlike PrintMerchantCodes, this has no DefaultValue(""), so an empty string is still
        /// written to XML.
        /// </summary>
        [LocalizedDisplayNameAttribute("PayConfigPrintCustomerCode", typeof(PayOneposResources))]
        [OrderProperty(571)]
        [LocalizedDescriptionAttribute("PayConfigPrintCustomerCodeDesc", typeof(PayOneposResources))]
        [LocalizedCategoryAttribute(CategoryPrintNumber, "PayTermCategoryPrint", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(true)]
        public string PrintCustomerCodes
        {
            get => printCustomerCodes;
            set => printCustomerCodes = value;
        }


        /// <summary>
        /// Accepts any integer, including zero or negative values; nothing here checks it.
        /// </summary>
        [LocalizedDisplayNameAttribute("PayConfigPrintNormalLineLenght", typeof(PayOneposResources))]
        [OrderProperty(572)]
        [LocalizedDescriptionAttribute("PayConfigPrintNormalLineLengDesc", typeof(PayOneposResources))]
        [LocalizedCategoryAttribute(CategoryPrintNumber, "PayTermCategoryPrint", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue(32)]
        public int NormalLineLength
        {
            get => normalLineLength;
            set => normalLineLength = value;
        }

        /// <summary>
        /// Marked ReadOnly in the grid, so the three store fields are filled only by code or by
        /// deserialization. Each setter cuts input to 250 characters and throws on null, because
        /// Length is read first.
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [LocalizedDisplayNameAttribute("PayConfigStoreName", typeof(PayOneposResources))]
        [OrderProperty(700)]
        [LocalizedDescriptionAttribute("PayConfigStoreNameDesc", typeof(PayOneposResources))]
        [LocalizedCategoryAttribute(BasicCategoryNumber, "PayConfigBasicCategory", typeof(PayOneposResources))]
        public string StoreName
        {
            get => storeName;
            // For example, a 300-character name keeps its first 250 characters, and shorter values
            // pass through unchanged.
            set => storeName = value.Length > 250 ? value.Substring(0, 250) : value;
        }

        [System.ComponentModel.ReadOnly(true)]
        [LocalizedDisplayNameAttribute("PayConfigStoreAddress", typeof(PayOneposResources))]
        [OrderProperty(701)]
        [LocalizedCategoryAttribute(BasicCategoryNumber, "PayConfigBasicCategory", typeof(PayOneposResources))]
        [LocalizedDescriptionAttribute("PayConfigStoreAddressDesc", typeof(PayOneposResources))]
        public string StoreAddress
        {
            get => storeAddress;
            set => storeAddress = value.Length > 250 ? value.Substring(0, 250) : value;
        }

        [System.ComponentModel.ReadOnly(true)]
        [LocalizedDisplayNameAttribute("PayConfigStoreCity", typeof(PayOneposResources))]
        [OrderProperty(702)]
        [LocalizedCategoryAttribute(BasicCategoryNumber, "PayConfigBasicCategory", typeof(PayOneposResources))]
        [LocalizedDescriptionAttribute("PayConfigStoreCityDesc", typeof(PayOneposResources))]
        public string StoreCity
        {
            get => storeCity;
            set => storeCity = value.Length > 250 ? value.Substring(0, 250) : value;
        }

        [LocalizedDisplayNameAttribute("PayConfigReadConfig", typeof(PayOneposResources))]
        [OrderProperty(410)]
        [LocalizedCategoryAttribute(BasicCategoryNumber, "PayConfigBasicCategory", typeof(PayOneposResources))]
        [LocalizedDescriptionAttribute("PayConfigReadConfigDesc", typeof(PayOneposResources))]
        [System.ComponentModel.Browsable(false)]
        public bool ReadConfig
        {
            get => readConfig;
            set => readConfig = value;
        }

        /// <summary>
        /// Exposes the internal manager for IDynamicAttributeManager, and keeps it out of the grid,
        /// XML and JSON.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [XmlIgnore]
        [JsonIgnore]
        public DynamicAttributeManager DynamicAttributeManager
        {
            get => dynamicAttributeManager;
            set => dynamicAttributeManager = value;
        }


        public string GetVersion()
        {
            // Reports the version of the entry assembly, meaning the host executable, not the
            // assembly that contains this class.
            return Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        public bool IsPossible(Operation operation)
        {
            // Returns true only for login, storno and the two report commands. Setting the amount
            // is listed explicitly, but it answers false like any other operation.
            switch (operation)
            {
                case Operation.COMMAND_BANK_SERV_LOGIN:
                case Operation.COMMAND_BANK_SERV_STORNO:
                case Operation.COMMAND_BANK_SERV_REPORT_APP:
                case Operation.COMMAND_BANK_SERV_REPORT:
                    return true;
                case Operation.COMMAND_BANK_SERV_SET_AMOUNT:
                    return false;
                default:
                    return false;
            }
        }

        public event AfterRefreshHandler AfterRefresh;

        public void SetConfigurationMode()
        {
            setConfigDefaults = true;
        }

        public void Refresh()
        {
            // Invokes the handlers synchronously on the calling thread. With no subscribers, the
            // null-conditional call does nothing.
            AfterRefresh?.Invoke(this, EventArgs.Empty);
        }

        public object Clone()
        {
            // MemberwiseClone is shallow: value fields and string references are copied. The copy
            // shares the same DynamicAttributeManager object and starts with the AfterRefresh
            // subscribers present at the time of cloning.
            return MemberwiseClone();
        }

    }
}
