// Stand-in for small host helpers (Brarovo.Framework.Common and its Barcodes, Currency, ObjectPaths parts; Brarovo.Framework.Xml state files; Brarovo.Common; Brarovo.Framework).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;

namespace Brarovo.Framework.Common
{
    public static class CommonConstants
    {
        /// <summary>How long a warning message stays on screen.</summary>
        public static readonly TimeSpan RemoveWarningMessagesInterval = TimeSpan.FromSeconds(30);
    }

    public static class CommonExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>True when the value equals one of the given values.</summary>
        public static bool In<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>The string's length, 0 for null.</summary>
        public static int NullSafeLength(this string value)
        {
            return value == null ? 0 : value.Length;
        }

        /// <summary>The text after the first occurrence of the marker; the whole text when the marker is absent.</summary>
        public static string After(this string value, string marker)
        {
            if (value == null || string.IsNullOrEmpty(marker))
            {
                return value;
            }

            var index = value.IndexOf(marker, StringComparison.Ordinal);
            return index < 0 ? value : value.Substring(index + marker.Length);
        }

        public static string Join<T>(this IEnumerable<T> items, string separator)
        {
            return items == null ? string.Empty : string.Join(separator, items);
        }

        public static bool IsEmpty<T>(this IEnumerable<T> items)
        {
            return !items.Any();
        }

        /// <summary>The position of the item in the sequence, or -1.</summary>
        public static int IndexOf<T>(this IEnumerable<T> items, T item)
        {
            var index = 0;
            foreach (var candidate in items)
            {
                if (EqualityComparer<T>.Default.Equals(candidate, item))
                {
                    return index;
                }

                index++;
            }

            return -1;
        }

        /// <summary>Replaces the collection's content with the items.</summary>
        public static void Set<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            var list = items.ToList();
            collection.Clear();
            foreach (var item in list)
            {
                collection.Add(item);
            }
        }

        /// <summary>Consecutive batches of at most batchSize items.</summary>
        public static IEnumerable<IReadOnlyList<T>> SplitIntoBatches<T>(this IEnumerable<T> items, int batchSize)
        {
            if (batchSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(batchSize));
            }

            var batch = new List<T>(batchSize);
            foreach (var item in items)
            {
                batch.Add(item);
                if (batch.Count == batchSize)
                {
                    yield return batch;
                    batch = new List<T>(batchSize);
                }
            }

            if (batch.Count > 0)
            {
                yield return batch;
            }
        }

        /// <summary>Takes the read lock until the result is disposed.</summary>
        public static IDisposable GetReadLock(this ReaderWriterLockSlim syncObject)
        {
            syncObject.EnterReadLock();
            return new LockReleaser(syncObject.ExitReadLock);
        }

        /// <summary>Takes the write lock until the result is disposed.</summary>
        public static IDisposable GetWriteLock(this ReaderWriterLockSlim syncObject)
        {
            syncObject.EnterWriteLock();
            return new LockReleaser(syncObject.ExitWriteLock);
        }

        /// <summary>Rounds to two decimals (away from zero).</summary>
        public static decimal Round(this decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }

    internal sealed class LockReleaser : IDisposable
    {
        private Action release;

        public LockReleaser(Action release)
        {
            this.release = release;
        }

        public void Dispose()
        {
            var action = Interlocked.Exchange(ref release, null);
            action?.Invoke();
        }
    }

    public static class DictionaryHelper
    {
        public static TValue GetOrAdd<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> create)
        {
            TValue value;
            if (!dictionary.TryGetValue(key, out value))
            {
                value = create(key);
                dictionary.Add(key, value);
            }

            return value;
        }

        public static void AddRange<TKey, TValue>(IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> pairs)
        {
            foreach (var pair in pairs)
            {
                dictionary.Add(pair.Key, pair.Value);
            }
        }
    }

    public static class CardUtils
    {
        /// <summary>Keeps the last four characters of a card track and masks the rest with '*'.</summary>
        public static string MaskCardTrack(string track)
        {
            if (string.IsNullOrEmpty(track) || track.Length <= 4)
            {
                return track;
            }

            return new string('*', track.Length - 4) + track.Substring(track.Length - 4);
        }
    }

    public static class AssemblyHelper
    {
        public static string GetAssemblyVersion(Assembly assembly)
        {
            return assembly.GetName().Version.ToString();
        }
    }
}

namespace Brarovo.Framework.Common.Barcodes
{
    /// <summary>A scanned barcode.</summary>
    public interface IBarcode
    {
        string BarcodeString { get; }
    }

    /// <summary>An EAN-13 barcode (12 digits and a check digit).</summary>
    public sealed class BarcodeEan13 : IBarcode
    {
        public BarcodeEan13(string barcode)
        {
            if (!IsValid(barcode))
            {
                throw new ArgumentException("Not an EAN-13 barcode: " + barcode, nameof(barcode));
            }

            BarcodeString = barcode;
        }

        public string BarcodeString { get; }

        public static bool IsValid(string barcode)
        {
            return Ean.IsValid(barcode, 13);
        }
    }

    /// <summary>An EAN-8 barcode (7 digits and a check digit).</summary>
    public static class BarcodeEan8
    {
        public static bool IsValid(string barcode)
        {
            return Ean.IsValid(barcode, 8);
        }

        /// <summary>The check digit of the given 7 digits.</summary>
        public static int GetCheckSum(string digits)
        {
            return Ean.CheckDigit(digits);
        }
    }

    internal static class Ean
    {
        public static bool IsValid(string barcode, int length)
        {
            return barcode != null
                && barcode.Length == length
                && barcode.All(char.IsDigit)
                && CheckDigit(barcode.Substring(0, length - 1)) == barcode[length - 1] - '0';
        }

        public static int CheckDigit(string digits)
        {
            var sum = 0;
            for (var i = 0; i < digits.Length; i++)
            {
                var digit = digits[digits.Length - 1 - i] - '0';
                sum += i % 2 == 0 ? digit * 3 : digit;
            }

            return (10 - sum % 10) % 10;
        }
    }
}

namespace Brarovo.Framework.Common.Currency
{
    /// <summary>Money rounding and formatting of the front's currency (two decimals).</summary>
    public static class CurrencyHelper
    {
        public static decimal CurrencySpecificMoneyRound(this decimal sum, bool roundUp)
        {
            return roundUp
                ? Math.Ceiling(sum * 100m) / 100m
                : Math.Round(sum, 2, MidpointRounding.AwayFromZero);
        }

        public static string MoneyToString(this decimal sum)
        {
            return sum.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string MoneyToString(this decimal sum, bool withSign)
        {
            var text = MoneyToString(sum);
            return withSign && sum > 0 ? "+" + text : text;
        }

        public static string MoneyToStringForPrint(decimal sum)
        {
            return MoneyToString(sum);
        }
    }

    public static class MoneyUtils
    {
        public static string MoneyToString(decimal sum)
        {
            return CurrencyHelper.MoneyToString(sum);
        }
    }
}

namespace Brarovo.Framework.Common.ObjectPaths
{
    /// <summary>A path of properties from a model (a dependency property, then property names).</summary>
    public sealed class ObjectPath
    {
        private ObjectPath(IReadOnlyList<object> steps)
        {
            Steps = steps;
        }

        public IReadOnlyList<object> Steps { get; }

        public static ObjectPath CreatePath(object firstStep)
        {
            return new ObjectPath(new[] { firstStep });
        }

        public ObjectPath Combine(object nextStep)
        {
            return new ObjectPath(Steps.Concat(new[] { nextStep }).ToList());
        }
    }
}

namespace Brarovo.Framework.Xml
{
    public enum LoadState
    {
        Success,
        NotFound,
        Error
    }

    /// <summary>Saves objects to XML files and reads them back; reading never throws.</summary>
    public static class SafeObjectStateSaver
    {
        public static void SaveToFile<T>(string fileName, T state)
        {
            var directory = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var temporary = fileName + ".tmp";
            using (var stream = File.Create(temporary))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, state);
            }

            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            File.Move(temporary, fileName);
        }

        public static LoadState TryLoadFromFileSafe<T>(string fileName, out T state)
        {
            state = default(T);
            if (!File.Exists(fileName))
            {
                return LoadState.NotFound;
            }

            try
            {
                using (var stream = File.OpenRead(fileName))
                {
                    state = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }

                return LoadState.Success;
            }
            catch (Exception)
            {
                return LoadState.Error;
            }
        }
    }
}

namespace Brarovo.Framework.Common.Phone
{
    public static class PhoneUtils
    {
        /// <summary>The phone as "+" and its digits, or null when it has too few digits to be a phone.</summary>
        public static string TryNormalize(string phone, string cultureName)
        {
            var digits = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.Length < 10)
            {
                return null;
            }

            if (digits.Length == 11 && digits[0] == '8' && cultureName == "ru-RU")
            {
                digits = "7" + digits.Substring(1);
            }

            return "+" + digits;
        }
    }
}

namespace Brarovo.Common
{
    internal static class CommonNamespace
    {
    }
}

namespace Brarovo.Framework
{
    internal static class FrameworkNamespace
    {
    }
}
