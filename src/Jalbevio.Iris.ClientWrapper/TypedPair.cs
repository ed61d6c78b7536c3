/*
 * A mutable two-value pair with value equality. WorkerThread uses it to bundle a callback, its
 * argument and a completion handler. == checks for the same reference, then for null, then
 * compares each component with Equals; Equals and != both go through ==.
 */
using System;

namespace Jalbevio.Iris.ClientWrapper
{
    public class TypedPair<T, U>
    {
        private T _t;
        private U _u;

        public TypedPair()
        {
            _t = default(T);
            _u = default(U);
        }

        public TypedPair(T a, U b)
        {
            _t = a;
            _u = b;
        }

        public T ValueA
        {
            get { return _t; }
            set { _t = value; }
        }

        public U ValueB
        {
            get { return _u; }
            set { _u = value; }
        }

        public static Boolean operator==(TypedPair<T, U> a, TypedPair<T, U> b)
        {
            if (Object.ReferenceEquals(a, b))
            {
                return true;
            }

            if (((Object)a == null) || ((Object)b == null))
            {
                return false;
            }

            // Calls Equals on a's components, so for distinct pairs a null ValueA or ValueB in a
            // throws NullReferenceException.
            if (!a.ValueA.Equals(b.ValueA))
                return false;

            if (!a.ValueB.Equals(b.ValueB))
                return false;

            return true;
        }

        public static Boolean operator!=(TypedPair<T, U> a, TypedPair<T, U> b)
        {
            return !(a == b);
        }

        public override Boolean Equals(Object obj)
        {
            if (obj == null || !(obj is TypedPair<T, U>))
                return false;

            TypedPair<T, U> tp = obj as TypedPair<T, U>;

            return this == tp;
        }

        public override int GetHashCode()
        {
            int hash = 1;
            int prime = 31;

            // Starting from 1 with prime 31: hash = 31 + hA, then 31 * (31 + hA) + hB; for hA = 2
            // and hB = 3 that gives 1026. A null component throws here too.
            hash = (hash * prime) + ValueA.GetHashCode();
            hash = (hash * prime) + ValueB.GetHashCode();

            return hash;
        }
    }
}
