/*
 * Verifies ECDSA signatures on the curve y² = x³ + Ax + B modulo P, using affine points and
 * BigInteger arithmetic. Verify checks the public key and the ranges of r and s, then computes
 * u1·G + u2·Q through Mul. Mul repeats Add, and Add relies on Inverse and Mod for division in the
 * field. The only shared state is the set of read-only curve constants.
 */
using System;
using System.Numerics;

namespace FenvaRia.ApexWatch.Core.Security
{
    // Verifica ECDSA P-256 basata su BigInteger (non constant-time).
    internal static class P256
    {
        static readonly BigInteger P = Hex("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");
        /// <summary>
        /// A is P − 3, which is −3 modulo P, so OnCurve and the doubling slope both work with y² =
        /// x³ − 3x + B.
        /// </summary>
        static readonly BigInteger A = P - 3;
        static readonly BigInteger B = Hex("5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");
        /// <summary>
        /// N is the modulus for scalars: r and s must lie in [1, N−1], and u1, u2 and the final x
        /// comparison are reduced by it.
        /// </summary>
        static readonly BigInteger N = Hex("ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");
        static readonly BigInteger Gx = Hex("6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296");
        static readonly BigInteger Gy = Hex("4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5");

        public static BigInteger Hex(string hex)
        {
            // The leading "0" stops a top digit of 8–f being read as a sign bit; "ff" alone parses
            // as −1, but "0ff" parses as 255.
            return BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture);
        }

        public static BigInteger FromBigEndian(byte[] data, int offset, int count)
        {
            var rev = new byte[count + 1];
            // Reverses big-endian input into the little-endian order BigInteger expects; {0x01,
            // 0x02} gives rev {0x02, 0x01, 0x00}, which is 258.
            for (int i = 0; i < count; i++) rev[i] = data[offset + count - 1 - i];
            return new BigInteger(rev);   // rev[count] = 0 forza il positivo
        }

        static BigInteger Mod(BigInteger a, BigInteger m)
        {
            BigInteger r = BigInteger.Remainder(a, m);
            // Remainder keeps the dividend's sign, so −5 mod 7 first gives −5 and is then lifted
            // to 2.
            return r.Sign < 0 ? r + m : r;
        }

        static BigInteger Inverse(BigInteger a, BigInteger m)
        {
            // Extended Euclid, tracking only the coefficient of a. For a = 3 and m = 7 it ends
            // with r = 1 and t = −2, and returns 5 because 3·5 = 15 ≡ 1. A zero input skips the
            // loop and throws, because r stays m.
            BigInteger t = 0, newT = 1, r = m, newR = Mod(a, m);
            while (!newR.IsZero)
            {
                BigInteger q = BigInteger.Divide(r, newR);
                BigInteger tmp = t - q * newT; t = newT; newT = tmp;
                tmp = r - q * newR; r = newR; newR = tmp;
            }
            if (r > 1) throw new ArithmeticException("not invertible");
            return Mod(t, m);
        }

        /// <summary>
        /// Affine point; when Inf is set it is the identity, and X and Y are not read.
        /// </summary>
        struct Pt { public BigInteger X, Y; public bool Inf; }

        static Pt Add(Pt p, Pt q)
        {
            if (p.Inf) return q;
            if (q.Inf) return p;
            BigInteger s, rx, ry;
            // Equal X on the curve means either q = −p, where the Ys sum to zero and the result is
            // the identity, or q = p, which uses the tangent slope instead of the chord.
            if (p.X == q.X)
            {
                BigInteger sum = Mod(p.Y + q.Y, P);
                if (sum.IsZero) return new Pt { Inf = true };
                s = Mod((3 * p.X * p.X + A) * Inverse(2 * p.Y, P), P);
            }
            else s = Mod((q.Y - p.Y) * Inverse(q.X - p.X, P), P);
            rx = Mod(s * s - p.X - q.X, P);
            ry = Mod(s * (p.X - rx) - p.Y, P);
            return new Pt { X = rx, Y = ry };
        }

        static Pt Mul(Pt p, BigInteger k)
        {
            Pt r = new Pt { Inf = true };
            byte[] kb = k.ToByteArray();            // little-endian
            // Left-to-right double-and-add over every bit of the little-endian bytes: kb[i >> 3]
            // picks the byte and i & 7 the bit. For k = 5 (binary 101), leading zero bits keep r
            // at the identity, then r becomes p, 2p, and finally 4p + p = 5p. k = 0 returns the
            // identity.
            for (int i = kb.Length * 8 - 1; i >= 0; i--)
            {
                r = Add(r, r);
                if (((kb[i >> 3] >> (i & 7)) & 1) != 0) r = Add(r, p);
            }
            return r;
        }

        static bool OnCurve(BigInteger x, BigInteger y)
        {
            // Coordinates must already be reduced into [0, P) before the equation is checked.
            if (x.Sign < 0 || y.Sign < 0 || x >= P || y >= P) return false;
            return Mod(y * y - (x * x * x + A * x + B), P).IsZero;
        }

        // Verifica ECDSA: hash da 32 byte, firma r||s da 64 byte, chiave pubblica (qx, qy).
        public static bool Verify(byte[] hash, byte[] sig, BigInteger qx, BigInteger qy)
        {
            // sig needs at least 64 bytes and hash at least 32; with fewer, FromBigEndian throws
            // IndexOutOfRangeException.
            if (!OnCurve(qx, qy)) return false;
            BigInteger r = FromBigEndian(sig, 0, 32);
            BigInteger s = FromBigEndian(sig, 32, 32);
            if (r.Sign <= 0 || r >= N || s.Sign <= 0 || s >= N) return false;
            BigInteger e = FromBigEndian(hash, 0, 32);
            BigInteger sInv = Inverse(s, N);
            BigInteger u1 = Mod(e * sInv, N);
            BigInteger u2 = Mod(r * sInv, N);
            // The signature holds when the x of u1·G + u2·Q, reduced mod N, equals r; an identity
            // result has no x and is rejected.
            Pt pt = Add(Mul(new Pt { X = Gx, Y = Gy }, u1), Mul(new Pt { X = qx, Y = qy }, u2));
            if (pt.Inf) return false;
            return Mod(pt.X, N) == r;
        }
    }
}
