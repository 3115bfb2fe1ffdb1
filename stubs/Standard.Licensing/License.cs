// Stand-in for the NuGet package Standard.Licensing (not served here): the License type that
// LicenseService uses. A licence is an XML <License> element with Id, Expiration, ProductFeatures
// (<Feature name="...">value</Feature>) and Signature; the check lives in Validation.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Standard.Licensing.Validation;

namespace Standard.Licensing
{
    /// <summary>
    /// Лицензия (XML-элемент License)
    /// </summary>
    public class License
    {
        internal XElement Xml { get; }

        private License(XElement xml)
        {
            Xml = xml;
            ProductFeatures = new LicenseAttributes(xml.Element("ProductFeatures"));
        }

        /// <summary>
        /// Загружает лицензию из XML
        /// </summary>
        public static License Load(string xml) => new License(XElement.Parse(xml));

        /// <summary>
        /// Возможности продукта (Feature name=...)
        /// </summary>
        public LicenseAttributes ProductFeatures { get; }

        /// <summary>
        /// Дата окончания (без элемента Expiration - бессрочная)
        /// </summary>
        public DateTime Expiration
        {
            get
            {
                var value = Xml.Element("Expiration")?.Value;
                return string.IsNullOrWhiteSpace(value) ? DateTime.MaxValue : DateTime.Parse(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Начинает цепочку проверок лицензии
        /// </summary>
        public LicenseValidationChain Validate() => new LicenseValidationChain(this);
    }

    /// <summary>
    /// Именованные атрибуты лицензии
    /// </summary>
    public class LicenseAttributes
    {
        private readonly Dictionary<string, string> _values;

        internal LicenseAttributes(XElement element)
        {
            _values = (element?.Elements("Feature") ?? Enumerable.Empty<XElement>())
                .ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
        }

        /// <summary>
        /// Значение атрибута (null, если его нет)
        /// </summary>
        public string Get(string name) => _values.TryGetValue(name, out var value) ? value : null;

        /// <summary>
        /// Все атрибуты
        /// </summary>
        public IDictionary<string, string> GetAll() => new Dictionary<string, string>(_values);
    }
}
