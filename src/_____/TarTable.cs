/*
 * Tarpoint holds a pair of 16-bit values, N and V, and TarTable collects such pairs in a list
 * whose Add and Remove pass straight to the List base methods.
 */
using System;
using System.Collections.Generic;

namespace Табло
{
    class Tarpoint
    {
        private UInt16 _n;
        private UInt16 _v;
        /// <summary>
        /// Leaves N and V at zero until set.
        /// </summary>
        public Tarpoint()
        {

        }

        public Tarpoint(UInt16 n, UInt16 v)
        {
            _n = n;
            _v = v;
        }

        public UInt16 N
        {
            get { return _n; }
            set { _n = value; }
        }

        public UInt16 V
        {
            get { return _v; }
            set { _v = value; }
        }
    }

    class TarTable : List<Tarpoint>
    {
        public void Add(Tarpoint tp)
        {
            base.Add(tp);
        }
        
        public void Remove(Tarpoint tp)
        {
            base.Remove(tp);
        }
    }
}
