// Stand-in for Unity's UnityEngine.Texture2D and Sprite: sizes only (no pixels are decoded).
namespace UnityEngine
{
    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }

        /// <summary>A texture sized from a PNG's IHDR chunk, or null when the bytes are not a PNG.</summary>
        internal static Texture2D FromPng(byte[] png)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (png == null || png.Length < 24)
            {
                return null;
            }
            for (int i = 0; i < signature.Length; i++)
            {
                if (png[i] != signature[i])
                {
                    return null;
                }
            }
            if (png[12] != 'I' || png[13] != 'H' || png[14] != 'D' || png[15] != 'R')
            {
                return null;
            }
            return new Texture2D(BigEndian(png, 16), BigEndian(png, 20));
        }

        private static int BigEndian(byte[] bytes, int offset)
        {
            return bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3];
        }
    }

    public class Sprite : Object
    {
        private Sprite(Rect rect)
        {
            this.rect = rect;
        }

        public Rect rect { get; }

        /// <summary>A sprite showing the given part of the texture (only the rect is kept here).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite(rect);
        }
    }
}
