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
        if (cookie_ptr == IntPtr.Zero)
        {
            cookie = 0;
            return;
        }
        // ToInt32 throws OverflowException in a 64-bit process when the pointer exceeds int range;
        // the unchecked uint cast keeps the bits, so -1 becomes 4294967295.
        cookie = (uint)cookie_ptr.ToInt32();
    }

    public override string ToString() { return cookie.ToString(); }

    //Equality

    public override bool Equals(object obj)
    {
        if (!(obj is ElementRef))
            return false;
        return cookie == ((ElementRef)obj).cookie;
    }

    public override int GetHashCode()
    {
        // Hashes only cookie, matching Equals and ==, so equal refs land in the same bucket.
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
