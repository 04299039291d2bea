/*
 * Wraps a 32-bit unsigned cookie, built from a uint or a pointer-sized value. Equality, hashing
 * and text come from that number alone. Implicit casts let the struct and a uint stand in for each
 * other.
 */
using System;

struct ElementRef
{
    private uint cookie;
    public uint Value
    {
        get { return cookie; }
    }

    public ElementRef(uint cookieUInt)
    {
        cookie = cookieUInt;
    }

    public ElementRef(IntPtr cookie_ptr)
    {
        // A zero pointer gives cookie 0, the same value as default(ElementRef).
        if (cookie_ptr == IntPtr.Zero)
        {
            cookie = 0;
            return;
        }
        // The unchecked uint cast keeps the low 32 bits, so -1 becomes 4294967295 and a cookie
        // above int range stays as it is.
        cookie = (uint)cookie_ptr.ToInt64();
    }

    public override string ToString() { return cookie.ToString(); }

    //Equality

    public override bool Equals(object obj)
    {
        // Only a boxed ElementRef can match. A boxed uint with the same number returns false,
        // despite the implicit cast.
        if (!(obj is ElementRef))
            return false;
        return cookie == ((ElementRef)obj).cookie;
    }

    public override int GetHashCode()
    {
        return cookie.GetHashCode();
    }

    //Operators

    public static bool operator ==(ElementRef a, ElementRef b)
    {
        if (Object.ReferenceEquals(a, b))
            return true;
        return a.cookie == b.cookie;
    }

    public static bool operator !=(ElementRef a, ElementRef b)
    {
        // Defined through ==, so the two operators cannot disagree.
        return !(a == b);
    }

    //Cast

    public static implicit operator uint(ElementRef cookie)
    {
        return cookie.cookie;
    }

    public static implicit operator ElementRef(uint cookie)
    {
        return new ElementRef(cookie);
    }
}
