/*
 * Holds two parallel lookup tables for the upper half of a single-byte character set: codes gives
 * an integer character value for each position and names gives the matching glyph name. Both
 * arrays have the same number of entries, and position i in one pairs with position i in the
 * other. The class has no methods that read them, so any lookup happens elsewhere.
 */
using System;


/// <summary>
/// Only static data; nothing here depends on an instance.
/// </summary>
class CP1254
{
    /// <summary>
    /// Empty constructor: all members are static, so an instance carries no state of its own.
    /// </summary>
    public CP1254()
    {
    }

    /// <summary>
    /// Public, static and not readonly, so every user shares one array and a change to any entry is
    /// seen everywhere. For example, codes[1] is 8364, which pairs with names[1], "/Euro".
    /// </summary>
    public static int[] codes = 
    {
            /* 128 */ 32, 8364, 32, 8218, 402, 8222, 8230, 8224, 8225, 710,
            /* 138 */ 8240, 352, 8249, 338, 32, 32, 32, 32, 8216, 8217,
            /* 148 */ 8220, 8221, 8226, 8211, 8212, 732, 8482, 353, 8250, 339,
            /* 158 */ 32, 32, 376, 160, 161, 162, 163, 164, 165, 166,
            /* 168 */ 167, 168, 169, 170, 171, 172, 173, 174, 175, 176,
            /* 178 */ 177, 178, 179, 180, 181, 182, 183, 184, 185, 186,
            /* 188 */ 187, 188, 189, 190, 191, 192, 193, 194, 195, 196,
            /* 198 */ 197, 198, 199, 200, 201, 202, 203, 204, 205, 206,
            /* 208 */ 207, 286, 209, 210, 211, 212, 213, 214, 215, 216,
            /* 218 */ 217, 218, 219, 220, 304, 350, 223, 224, 225, 226,
            /* 228 */ 227, 228, 229, 230, 231, 232, 233, 234, 235, 236,
            /* 238 */ 237, 238, 239, 287, 241, 242, 243, 244, 245, 246,
            /* 248 */ 247, 248, 249, 250, 251, 252, 305, 351, 255
    };

    /// <summary>
    /// Each name starts with a slash, the way PDF writes name objects. Adding or removing one entry
    /// here or in codes shifts every later pairing between the two arrays.
    /// </summary>
    public static String[] names =
    {
            /* 128 */ "/space", "/Euro", "/space", "/quotesinglbase", "/florin",
            /* 133 */ "/quotedblbase", "/ellipsis", "/dagger", "/daggerdbl", "/circumflex",
            /* 138 */ "/perthousand", "/Scaron", "/guilsinglleft", "/OE", "/space",
            /* 143 */ "/space", "/space", "/space", "/quoteleft", "/quoteright",
            /* 148 */ "/quotedblleft", "/quotedblright", "/bullet", "/endash", "/emdash",
            /* 153 */ "/tilde", "/trademark", "/scaron", "/guilsinglright", "/oe",
            /* 158 */ "/space", "/space", "/Ydieresis", "/space", "/exclamdown",
            /* 163 */ "/cent", "/sterling", "/currency", "/yen", "/brokenbar",
            /* 168 */ "/section", "/dieresis", "/copyright", "/ordfeminine", "/guillemotleft",
            /* 173 */ "/logicalnot", "/hyphen", "/registered", "/macron", "/degree",
            /* 178 */ "/plusminus", "/twosuperior", "/threesuperior", "/acute", "/mu",
            /* 183 */ "/paragraph", "/periodcentered", "/cedilla", "/onesuperior", "/ordmasculine",
            /* 188 */ "/guillemotright", "/onequarter", "/onehalf", "/threequarters", "/questiondown",
            /* 193 */ "/Agrave", "/Aacute", "/Acircumflex", "/Atilde", "/Adieresis",
            /* 198 */ "/Aring", "/AE", "/Ccedilla", "/Egrave", "/Eacute",
            /* 203 */ "/Ecircumflex", "/Edieresis", "/Igrave", "/Iacute", "/Icircumflex",
            /* 208 */ "/Idieresis", "/Gbreve", "/Ntilde", "/Ograve", "/Oacute",
            /* 213 */ "/Ocircumflex", "/Otilde", "/Odieresis", "/multiply", "/Oslash",
            /* 218 */ "/Ugrave", "/Uacute", "/Ucircumflex", "/Udieresis", "/Idotaccent",
            /* 223 */ "/Scedilla", "/germandbls", "/agrave", "/aacute", "/acircumflex",
            /* 228 */ "/atilde", "/adieresis", "/aring", "/ae", "/ccedilla",
            /* 233 */ "/egrave", "/eacute", "/ecircumflex", "/edieresis", "/igrave",
            /* 238 */ "/iacute", "/icircumflex", "/idieresis", "/gbreve", "/ntilde",
            /* 243 */ "/ograve", "/oacute", "/ocircumflex", "/otilde", "/odieresis",
            /* 248 */ "/divide", "/oslash", "/ugrave", "/uacute", "/ucircumflex",
            /* 253 */ "/udieresis", "/dotlessi", "/scedilla", "/ydieresis"
    };
}
