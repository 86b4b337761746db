/*
 * Reads and writes Windows property-system metadata for files through COM property stores and
 * PROPVARIANT values. ReadColumns and Single return display strings for list columns.
 * ReadWithPersonal builds the detail-field catalog: it records each field's variant type, whether
 * the store can write it, and any value the user saved locally. Parse turns edited text back into
 * a variant of that recorded type. Validate checks the text without writing, and Write commits to
 * a temporary file and then re-reads it to confirm every value survived. Store handles and
 * variants are released in finally blocks after each use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ExplorateurPlus {
  public static class NativeProperties {
    /// <summary>
    /// These match the VARTYPE codes in PROPVARIANT. VarVectorLPWSTR is the vector flag 0x1000
    /// added to VarLPWSTR (31), giving 4127.
    /// </summary>
    private const ushort VarEmpty = 0, VarNull = 1, VarI2 = 2, VarI4 = 3, VarR4 = 4, VarR8 = 5, VarBSTR = 8, VarBool = 11,
      VarUI2 = 18, VarUI4 = 19, VarI8 = 20, VarUI8 = 21, VarLPWSTR = 31, VarFileTime = 64, VarVectorLPWSTR = 4127;
    private const uint GPS_DEFAULT = 0, GPS_READWRITE = 2, PDFF_DEFAULT = 0, ASSOCSTR_FRIENDLYAPPNAME = 4;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int SHGetPropertyStoreFromParsingName(string path, IntPtr context, uint flags, ref Guid iid, out IPropertyStore store);
    [DllImport("propsys.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int PSGetPropertyKeyFromName(string name, out PropertyKey key);
    [DllImport("propsys.dll", PreserveSig = true)]
    private static extern int PSGetPropertyDescription(ref PropertyKey key, ref Guid iid, out IPropertyDescription description);
    [DllImport("propsys.dll", PreserveSig = true)]
    private static extern int PSFormatForDisplayAlloc(ref PropertyKey key, ref PropertyVariant value, uint flags, out IntPtr text);
    [DllImport("propsys.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int InitPropVariantFromStringVector([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] values, uint count, out PropertyVariant result);
    [DllImport("ole32.dll", PreserveSig = true)]
    private static extern int PropVariantClear(ref PropertyVariant value);
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int AssocQueryString(uint flags, uint str, string association, string extra, StringBuilder output, ref uint length);

    public static Dictionary<string, string> ReadColumns(string path, IEnumerable<FileColumn> columns) {
      return ReadColumns(path, columns, true);
    }

    internal static Dictionary<string, string> ReadColumns(string path, IEnumerable<FileColumn> columns, bool formatBitrate) {
      // Every metadata column starts as an empty string, so callers get every key back even when
      // the store cannot be opened or a property is missing.
      var result = columns.Where(c => c.Metadata).ToDictionary(c => c.Key, c => "");
      IPropertyStore store = null;
      try {
        store = Open(path, false);
        foreach (var key in result.Keys.ToArray()) {
          var propertyName = key;
          // Bitrate is a synthetic key. It is read only for music and video, each of which maps to
          // its own property name, and it stays empty for other kinds.
          if (key == "Bitrate") {
            var kind = MediaHints.Kind(path);
            if (kind != "Musique" && kind != "Vidéo") continue;
            propertyName = kind == "Musique" ? "System.Audio.EncodingBitrate" : "System.Video.TotalBitrate";
          }
          PropertyKey pk;
          if (PSGetPropertyKeyFromName(propertyName, out pk) < 0) continue;
          PropertyVariant value;
          if (store.GetValue(ref pk, out value) < 0) continue;
          try {
            // An unresolvable key name or a failed GetValue skips just that column. A variant
            // obtained here is always cleared, even if formatting throws.
            if (key == "Bitrate") result[key] = formatBitrate ? FormatBitrate(Raw(ref value)) : Raw(ref value);
            else if (key == "System.Rating") result[key] = value.Type == VarEmpty ? "" : RatingToStars(value.UInt).ToString();
            else if (key == "System.Video.FrameRate") result[key] = MediaHints.Fps(Raw(ref value));
            else result[key] = FileColumn.Find(key).Numeric ? Raw(ref value) : Format(pk, ref value);
          } finally { PropVariantClear(ref value); }
        }
      } catch (Exception ex) { if (!Unavailable(ex)) throw; } finally {
        if (store != null) Marshal.ReleaseComObject(store);
      }
      // When the property store gives no dimensions for an image, ImageMetadata supplies them
      // instead.
      if (result.ContainsKey("System.Image.Dimensions") && string.IsNullOrWhiteSpace(result["System.Image.Dimensions"]) && MediaHints.Kind(path) == "Image")
        result["System.Image.Dimensions"] = ImageMetadata.Dimensions(path);
      return result;
    }

    /// <summary>
    /// Raw values in bits per second become kilobits with at most one decimal. For example,
    /// "1411200" gives "1411.2". A value that is unparsable, zero or negative gives an empty
    /// string.
    /// </summary>
    internal static string FormatBitrate(string raw) {
      double value;
      return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0
        ? (value / 1000.0).ToString("0.#", CultureInfo.CurrentCulture) : "";
    }

    private static bool Unavailable(Exception ex) {
      return ex is COMException || ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException || ex is InvalidCastException;
    }

    private static IPropertyStore Open(string path, bool write) {
      Guid iid = typeof(IPropertyStore).GUID;
      IPropertyStore store;
      Marshal.ThrowExceptionForHR(SHGetPropertyStoreFromParsingName(path, IntPtr.Zero, write ? GPS_READWRITE : GPS_DEFAULT, ref iid, out store));
      return store;
    }

    /// <summary>
    /// Converts a variant to editable text. Parse can read this text back for the same type, and
    /// Write compares values in this form.
    /// </summary>
    private static string Raw(ref PropertyVariant v) {
      switch (v.Type) {
        case VarEmpty: case VarNull: return "";
        case VarLPWSTR: return Marshal.PtrToStringUni(v.Pointer) ?? "";
        case VarBSTR: return Marshal.PtrToStringBSTR(v.Pointer) ?? "";
        case VarI2: return v.Short.ToString(CultureInfo.CurrentCulture);
        case VarUI2: return v.UShort.ToString(CultureInfo.CurrentCulture);
        case VarI4: return v.Int.ToString(CultureInfo.CurrentCulture);
        case VarUI4: return v.UInt.ToString(CultureInfo.CurrentCulture);
        case VarI8: return v.Long.ToString(CultureInfo.CurrentCulture);
        case VarUI8: return v.ULong.ToString(CultureInfo.CurrentCulture);
        case VarR4: return v.Float.ToString(CultureInfo.CurrentCulture);
        case VarR8: return v.Double.ToString(CultureInfo.CurrentCulture);
        // The check treats any non-zero value as true, matching the -1 that Parse stores.
        case VarBool: return v.Short == 0 ? "Non" : "Oui";
        case VarFileTime:
          // A zero FILETIME is shown as empty rather than as the 1601 epoch.
          if (v.Long == 0) return "";
          var time = DateTime.FromFileTimeUtc(v.Long);
          return time.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
        case VarVectorLPWSTR:
          var values = new List<string>();
          // For vectors, UInt holds the element count and Vector points to the array of string
          // pointers.
          for (var i = 0; i < v.UInt; i++) values.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(v.Vector, i * IntPtr.Size)) ?? "");
          return string.Join("; ", values);
        default: return "";
      }
    }

    /// <summary>
    /// Falls back to Raw when the system formatter fails or returns no text. Text from a successful
    /// call is freed with the COM allocator.
    /// </summary>
    private static string Format(PropertyKey key, ref PropertyVariant value) {
      IntPtr text;
      if (PSFormatForDisplayAlloc(ref key, ref value, PDFF_DEFAULT, out text) < 0 || text == IntPtr.Zero)
        return Raw(ref value);
      try { return Marshal.PtrToStringUni(text) ?? ""; }
      finally { Marshal.FreeCoTaskMem(text); }
    }

    private static ushort DescriptionType(PropertyKey key) {
      Guid iid = typeof(IPropertyDescription).GUID;
      IPropertyDescription desc;
      // A property with no description is treated as a plain string.
      if (PSGetPropertyDescription(ref key, ref iid, out desc) < 0) return VarLPWSTR;
      try {
        ushort type;
        Marshal.ThrowExceptionForHR(desc.GetPropertyType(out type));
        return type;
      } finally { Marshal.ReleaseComObject(desc); }
    }

    /// <summary>
    /// Returns an empty string when the name is unknown, the store cannot be opened, or the value
    /// is missing. Other exceptions propagate.
    /// </summary>
    public static string Single(string path, string name) {
      IPropertyStore store = null;
      try {
        PropertyKey key;
        if (PSGetPropertyKeyFromName(name, out key) < 0) return "";
        store = Open(path, false);
        PropertyVariant value;
        Marshal.ThrowExceptionForHR(store.GetValue(ref key, out value));
        try { return Format(key, ref value); }
        finally { PropVariantClear(ref value); }
      } catch (Exception ex) {
        if (!Unavailable(ex)) throw;
        return "";
      } finally {
        if (store != null) Marshal.ReleaseComObject(store);
      }
    }

    public static string OpensWith(string path) {
      var length = 1024u; var output = new StringBuilder((int)length);
      // Any non-zero HRESULT, including a buffer too small for the name, gives the fixed fallback
      // text.
      return AssocQueryString(0, ASSOCSTR_FRIENDLYAPPNAME, Path.GetExtension(path), null, output, ref length) == 0
        ? output.ToString() : "Aucune application associée";
    }

    public static List<DetailField> Read(string path, LocalStore personal) {
      return ReadWithPersonal(path, personal.Read());
    }

    /// <summary>
    /// Works in three passes over the same catalog: read values and types, query writability, then
    /// merge the user's saved values.
    /// </summary>
    internal static List<DetailField> ReadWithPersonal(string path, Preferences personal) {
      var catalog = MediaCatalog.For(path);
      IPropertyStore store = null;
      try {
        store = Open(path, false);
        foreach (var field in catalog) {
          // Actual is reset first, so fields that fail or are skipped still end up with an empty
          // value.
          field.Actual = "";
          PropertyKey key;
          if (PSGetPropertyKeyFromName(field.Key, out key) < 0) continue;
          field.Type = DescriptionType(key);
          PropertyVariant value;
          if (store.GetValue(ref key, out value) < 0) continue;
          try {
            // Non-technical fields use Raw text, so the value can be edited and parsed back.
            // Technical fields get the system's display formatting.
            field.Actual = field.Technical ? Format(key, ref value) : Raw(ref value);
            if (field.Key == "System.Rating" && value.Type != VarEmpty) field.Actual = RatingToStars(value.UInt).ToString();
          } finally { PropVariantClear(ref value); }
        }
      } catch (Exception ex) { if (!Unavailable(ex)) throw; } finally {
        if (store != null) Marshal.ReleaseComObject(store);
        // The store is cleared because the next block reuses the variable. If the write-mode Open
        // then threw, this finally would otherwise release the same object a second time.
        store = null;
      }
      IPropertyStoreCapabilities capabilities = null;
      try {
        // Writability is only knowable from a read-write store. If that open fails with an
        // Unavailable error, Native keeps whatever value the catalog gave it.
        store = Open(path, true);
        capabilities = store as IPropertyStoreCapabilities;
        if (capabilities != null) {
          foreach (var field in catalog.Where(f => !f.Technical)) {
            PropertyKey key;
            if (PSGetPropertyKeyFromName(field.Key, out key) >= 0)
              field.Native = capabilities.IsPropertyWritable(ref key) == 0 && Supported(field.Type);
          }
        }
      } catch (Exception ex) { if (!Unavailable(ex)) throw; } finally {
        if (store != null) Marshal.ReleaseComObject(store);
      }
      var item = personal.Find(path);
      foreach (var field in catalog) {
        field.Actual = field.Actual ?? "";
        // A writable rating with no stored value shows as zero stars, giving the editor a number
        // to start from.
        if (field.Native && field.Key == "System.Rating" && field.Actual.Length == 0) field.Actual = "0";
        var saved = item == null ? null : item.Values.FirstOrDefault(v => v.Key == field.Key);
        // A locally saved value takes over the field and turns off native writing for it. Original
        // records the starting text so later edits can be detected.
        if (saved != null) field.Native = false;
        field.Value = saved != null ? saved.Value : field.Actual;
        field.Original = field.Value;
      }
      return catalog;
    }

    private static bool Supported(ushort type) {
      return new[] { VarLPWSTR, VarBSTR, VarI2, VarUI2, VarI4, VarUI4, VarI8, VarUI8, VarR4, VarR8, VarBool, VarFileTime, VarVectorLPWSTR }.Contains(type);
    }
    private static int RatingToStars(uint rating) {
      // Maps the 0–99 rating scale to stars. For example, 0 gives 0, 30 gives 2 and 99 or more
      // gives 5. Parse's table sends 2 back to 25, which still maps to 2 stars.
      return rating == 0 ? 0 : rating < 25 ? 1 : rating < 50 ? 2 : rating < 75 ? 3 : rating < 99 ? 4 : 5;
    }

    static readonly string[] LocalDateFormats = { "d/M/yyyy H:m:s", "d/M/yyyy H:m:s.FFFFFFF", "d/M/yyyy H:m:s,FFFFFFF" };

    /// <summary>
    /// Reads a date typed in the day-first layout that the editors show (Raw's FILETIME text), or
    /// else in the culture's own layout.
    /// </summary>
    internal static DateTime ParseLocalDate(string text) {
      // When neither exact layout matches, DateTime.Parse throws FormatException, which Validate
      // turns into a labelled message.
      DateTime date;
      return DateTime.TryParseExact(text, LocalDateFormats, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out date)
        ? date : DateTime.Parse(text, CultureInfo.CurrentCulture);
    }

    public static PropertyVariant Parse(DetailField field) {
      var result = new PropertyVariant();
      var text = (field.Value ?? "").Trim();
      // Blank text returns the default variant with type VarEmpty.
      if (text.Length == 0) return result;
      result.Type = field.Type;
      if (field.Key == "System.Rating") {
        // Stars 0–5 index the table. For example, "4" becomes 75. Non-numeric text throws from
        // int.Parse.
        int rating = int.Parse(text);
        if (rating < 0 || rating > 5) throw new FormatException("La notation doit être comprise entre 0 et 5.");
        result.Type = VarUI4; result.UInt = new uint[] { 0, 1, 25, 50, 75, 99 }[rating];
        return result;
      }
      switch (field.Type) {
        case VarLPWSTR: result.Pointer = Marshal.StringToCoTaskMemUni(text); break;
        case VarBSTR: result.Pointer = Marshal.StringToBSTR(text); break;
        case VarVectorLPWSTR:
          // Entries are split on ';' and trimmed, and empty entries are dropped. For example,
          // "Rock; Pop;" yields two values.
          var values = text.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
          Marshal.ThrowExceptionForHR(InitPropVariantFromStringVector(values, (uint)values.Length, out result));
          break;
        case VarI2: result.Short = short.Parse(text); break;
        case VarUI2: result.UShort = ushort.Parse(text); break;
        case VarI4: result.Int = int.Parse(text); break;
        case VarUI4: result.UInt = uint.Parse(text); break;
        case VarI8: result.Long = long.Parse(text); break;
        case VarUI8: result.ULong = ulong.Parse(text); break;
        case VarR4: result.Float = float.Parse(text); break;
        case VarR8: result.Double = double.Parse(text); break;
        case VarBool:
          var boolValue = text.ToLowerInvariant();
          if (!new[] { "oui", "non", "true", "false", "1", "0" }.Contains(boolValue)) throw new FormatException("Utilisez Oui ou Non.");
          // True is stored as -1, as VARIANT_BOOL expects.
          result.Short = (short)(boolValue == "oui" || boolValue == "true" || boolValue == "1" ? -1 : 0); break;
        case VarFileTime:
          // Typed dates are local time and are stored as a UTC FILETIME.
          result.Long = ParseLocalDate(text).ToUniversalTime().ToFileTimeUtc(); break;
        default: throw new FormatException("Type de métadonnée non pris en charge.");
      }
      return result;
    }

    public static void Validate(IEnumerable<DetailField> fields) {
      // Runs Parse as a dry run on each changed native field. Each result is cleared at once to
      // free any string memory it allocated.
      foreach (var field in fields.Where(f => f.Native && f.Changed)) {
        try {
          var value = Parse(field);
          PropVariantClear(ref value);
        } catch (Exception ex) {
          throw new FormatException(field.Label + " : " + ex.Message);
        }
      }
    }

    /// <summary>
    /// Only changed native fields are written, all in one commit to the temporary file. A second
    /// read-only open then checks that each value reads back as the same Raw text as a fresh Parse.
    /// </summary>
    public static void Write(string temporary, IEnumerable<DetailField> fields) {
      var changed = fields.Where(f => f.Native && f.Changed).ToArray();
      var store = Open(temporary, true);
      try {
        foreach (var field in changed) {
          PropertyKey key;
          Marshal.ThrowExceptionForHR(PSGetPropertyKeyFromName(field.Key, out key));
          var value = Parse(field);
          try { Marshal.ThrowExceptionForHR(store.SetValue(ref key, ref value)); }
          finally { PropVariantClear(ref value); }
        }
        Marshal.ThrowExceptionForHR(store.Commit());
      } finally { Marshal.ReleaseComObject(store); }
      store = Open(temporary, false);
      try {
        foreach (var field in changed) {
          PropertyKey key;
          // The result is not checked because the first loop already resolved these same names
          // successfully.
          PSGetPropertyKeyFromName(field.Key, out key);
          PropertyVariant actual;
          Marshal.ThrowExceptionForHR(store.GetValue(ref key, out actual));
          var expected = Parse(field);
          try {
            var expectedText = Raw(ref expected);
            var actualText = Raw(ref actual);
            // For ratings, an empty value and "0" mean the same thing, so a store that drops a
            // zero rating is not treated as a mismatch.
            var ratingAlias = field.Key == "System.Rating" && (expectedText == "0" || expectedText.Length == 0) && (actualText == "0" || actualText.Length == 0);
            if (expectedText != actualText && !ratingAlias)
              throw new IOException("Le format n’a pas conservé la valeur « " + field.Label + " ». Le fichier original est conservé.");
          } finally { PropVariantClear(ref expected); PropVariantClear(ref actual); }
        }
      } finally { Marshal.ReleaseComObject(store); }
    }
  }
}
