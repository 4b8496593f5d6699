/*
 * Saves and loads objects as plain text by reflection. Write puts out one "Name: value" line per
 * public property, or, for an array property, a header line followed by one ToString line per
 * element. Read builds the object through its parameterless constructor and sets scalar properties
 * from header lines. It then collects element lines into the most recent array property, and any
 * failure comes back as an exception with the message "fmtErr".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Globalization;

namespace ТаблоКонфигуратор {
  [Serializable]
  public class ТарЗначение {
    DateTime datetime = DateTime.Now;
    ushort n = 0;
    float v = 0;

    public DateTime Время {
      get {
        return datetime;
      }
      set {
        datetime = value;
      }
    }
    public ushort N {
      get {
        return n;
      }
      set {
        n = value;
      }
    }
    public float V {
      get {
        return v;
      }
      set {
        v = value;
      }
    }
    /// <summary>
    /// Produces the element line that Read parses back, such as "14:30 - 5 - 2,5л" under a comma
    /// culture; Время keeps only hours and minutes, so the date and seconds are lost.
    /// </summary>
    public override string ToString() {
      return String.Join(" - ", new string[] { Время.ToString("HH:mm"), N.ToString(), V.ToString()+ "л" });
    }
  }//class ТарЗначение

  public class Serializer {
    const string arrSep = " - ";
    const string postfix = ": ";
    
    public void Write(TextWriter tw, object o) {
      PropertyInfo[] props = o.GetType().GetProperties();
      foreach (var p in props) {
        Type t = p.GetValue(o, null).GetType();
        if (t.IsArray) {
          tw.WriteLine(p.Name + postfix);
          tw.WriteLine(String.Join(Environment.NewLine, (object[])p.GetValue(o, null)));
        } else {
          tw.WriteLine(p.Name + postfix + p.GetValue(o, null).ToString());
        }
      }
    }
    public object Read(TextReader tr, Type t) {
      
      object ro = t.GetConstructor(Type.EmptyTypes).Invoke(null);
      
      PropertyInfo prop = null;
      try {
        // Splitting on both the CR and LF characters with empty entries removed accepts either
        // newline style and skips blank lines.
        String[] lines = tr.ReadToEnd().Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        List<object> arrayItems = new List<object>();
        
        for (int i = 0; i < lines.Length; i++) {
          String line = lines[i];
          // Headers are told apart by a colon followed by a space; element lines contain "14:30"
          // but no such pair, so they fall through to the else branch.
          if (line.Contains(postfix)) {
            if (arrayItems.Count > 0) {
              prop.SetValue(ro, Convert.ChangeType(arrayItems.ToArray(), prop.PropertyType), null);
            }
            String[] LineParts = line.Split(new String[] { postfix }, StringSplitOptions.None);
            prop = t.GetProperty(LineParts[0]);
            if (!prop.PropertyType.IsArray) {
              prop.SetValue(ro, Convert.ChangeType(LineParts[1], prop.PropertyType), null);
            }
          } else {
            if (prop.PropertyType.IsArray) {
              // Element lines must end in "л"; without it IndexOf gives -1, Remove throws, and the
              // read ends in fmtErr. After that a point or comma is swapped for the current
              // culture's separator, so "2.5" parses as 2.5 under either culture.
              line = line.Remove(line.IndexOf("л"), 1);
              int i1 = line.IndexOfAny(new char[] { '.', ',' });
              if (i1 > -1) {
                line = line.Remove(i1, 1);
                line = line.Insert(i1, NumberFormatInfo.CurrentInfo.NumberDecimalSeparator);
              }
              String[] childValues = line.Split(new String[] { arrSep }, StringSplitOptions.None);
              object childOb = prop.PropertyType.GetElementType().GetConstructor(Type.EmptyTypes).Invoke(null);
              PropertyInfo[] cProps = childOb.GetType().GetProperties();
              // Values map to the element's properties by position; extra values are ignored and
              // properties with no value keep their defaults.
              int c = childValues.Length > cProps.Length ? cProps.Length : childValues.Length;
              for (int j = 0; j < c; j++) {
                cProps[j].SetValue(childOb, Convert.ChangeType(childValues[j], cProps[j].PropertyType), null);
              }
              arrayItems.Add(childOb);
            }
          }
        }
        // An array header with no element lines gives an empty array, as Write saves an empty table.
        if (prop.PropertyType.IsArray) {
          object[] typedArray = (object[])Array.CreateInstance(prop.PropertyType.GetElementType(), arrayItems.Count);
          arrayItems.CopyTo(typedArray);
          prop.SetValue(ro, typedArray, null);
        } else {
          // Text whose last header names a scalar property is rejected.
          throw new Exception("fmtErr");
        }
      } catch {
        throw new Exception("fmtErr");
      }
      return ro;
    }
  }//class Serializer
}//namespace ТаблоКонфигуратор
