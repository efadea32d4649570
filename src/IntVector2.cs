/*
 * Serializable pair of integers with value equality and a matching hash, plus shared (1,1), (2,2)
 * and (3,3) instances.
 */
using System;

[Serializable]
public class IntVector2
{ 
    /// <summary>
    /// These instances are mutable, so writing their x or y changes them for every user.
    /// </summary>
    public static readonly IntVector2 ones;
    public static readonly IntVector2 twoes;
    public static readonly IntVector2 threes;

    public int x;
    public int y;

	static IntVector2()
	{
        ones = new IntVector2( 1,  1);
        twoes = new IntVector2( 2,  2);
		threes = new IntVector2 (3, 3);
    }

    public IntVector2 () {}
    
    public IntVector2 (int x, int y) {
        this.x = x;
        this.y = y;
    }

    public override string ToString ()
	{
		return string.Format ("<{0}, {1}>", this.x, this.y);
    }

    public override bool Equals (object obj)
	{
		if (obj == null)
			return false;
        
        IntVector2 iv = obj as IntVector2;
        if (iv  == null)
			return false;
		return (this.x == iv.x) && (this.y == iv.y);
    }
    
    public bool Equals (IntVector2 other)
	{
		if (other == null)
			return false;
        
        return (this.x == other.x) && (this.y == other.y);
    }

    public override int GetHashCode ()
    {
        // Example: (3, 2) hashes to 3 + 20000 = 20003; equal vectors always give equal hashes.
        return this.x + this.y * 10000;
    }
}
