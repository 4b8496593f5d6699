/*
 * A serializable record of a timestamp, ID and version strings, a signed-byte temperature, a byte
 * address, two uint settings and a list of timed points; points are appended one at a time with
 * AddTarPoint or replaced as a whole through ТарТаблица.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ТаблоКонфигуратор
{
    [Serializable()]
    public class TarData
    {
        /// <summary>
        /// Takes the local time when the object is built.
        /// </summary>
        DateTime datetime = System.DateTime.Now;
        string id = string.Empty;
        string version = string.Empty;
        sbyte t = 0;
        /// <summary>
        /// Starts at 255, the top of the byte range.
        /// </summary>
        byte adr = 255;

        public DateTime Дата
        {
            get { return datetime; }
            set { datetime = value; }
        }

        public string ID
        {
            get { return id; }
            set { id = value; }
        }

        public string Версия
        {
            get { return version; }
            set { version = value; }
        }

        public sbyte Температура
        {
            get { return t; }
            set { t = value; }
        }

        public byte Адрес
        {
            get { return adr; }
            set { adr = value; }
        }

        uint autosend = 0;
        public uint Автовыдача
        {
            get { return autosend; }
            set { autosend = value; }
        }

        uint filtr =0 ;
        public uint Фильтрация
        {
            get { return filtr; }
            set { filtr = value; }
        }

        List<ТарЗначение> tartabel = new List<ТарЗначение>();
        /// <summary>
        /// Each get returns a new array, so adding to it leaves the list unchanged; set clears
        /// first, so a null value empties the list before AddRange throws.
        /// </summary>
        public ТарЗначение[] ТарТаблица
        {
            get { return tartabel.ToArray(); }
            set 
            {
                tartabel.Clear();
                tartabel.AddRange(value);
            }
        }

        public void AddTarPoint(DateTime dt, UInt16 nn, Single vv)
        {
            ТарЗначение tarzn = new ТарЗначение();
            tarzn.Время = dt;
            tarzn.N = nn;
            tarzn.V = vv;
            tartabel.Add(tarzn);
        }

        public TarData()
        {
        }
    }
}
