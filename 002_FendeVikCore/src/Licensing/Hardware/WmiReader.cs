using System.Management;

namespace FendeVik.Core.Licensing.Hardware
{
    /// <summary>
    /// <see cref="IWmiReader"/>’ın Windows WMI implementasyonu.
    /// System.Management yalnız bu dosyada yaşar; Core’un kalanı WMI’a dokunmaz.
    /// </summary>
    public sealed class WmiReader : IWmiReader
    {
        /// <inheritdoc />
        public IReadOnlyList<string> ReadAll(string wmiClass, string property)
        {
            // The list holds one entry per returned WMI instance, in enumeration order. A missing
            // or null property is added as null rather than skipped, so the count always matches
            // the number of instances.
            var values = new List<string>();

            using var searcher = new ManagementObjectSearcher(
                $"SELECT {property} FROM {wmiClass}");
            using ManagementObjectCollection collection = searcher.Get();

            foreach (ManagementBaseObject item in collection)
            {
                // Each enumerated object is disposed as soon as its value is read.
                using (item)
                {
                    values.Add(item[property]?.ToString());
                }
            }

            return values;
        }
    }
}
