namespace cyveTra.ImageLoader.PNG {
    public struct Pixel
    {
        /// <summary>
        /// Gets the red color channel component.
        /// </summary>
        /// <value>The red color channel component.</value>
        public byte R { get; }

        /// <summary>
        /// Gets the green color channel component.
        /// </summary>
        /// <value>The green color channel component.</value>
        public byte G { get; }

        /// <summary>
        /// Gets the blue color channel component.
        /// </summary>
        /// <value>The blue color channel component.</value>
        public byte B { get; }

        /// <summary>
        /// Gets the alpha channel component.
        /// </summary>
        /// <value>The alpha channel component.</value>
        public byte A { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is grayscale.
        /// </summary>
        /// <value><c>true</c> if this instance is grayscale; otherwise, <c>false</c>.</value>
        public bool IsGrayscale { get; }
        

        public Pixel(byte r, byte g, byte b, byte a, bool isGrayscale)
        {
            R = r;
            G = g;
            B = b;
            A = a;
            IsGrayscale = isGrayscale;
        }

        public Pixel(byte r, byte g, byte b) : this(r, g, b, 255, false)
        {
        }

        /// <summary>
        /// Copies the value into all three channels and makes the pixel fully opaque.
        /// </summary>
        public Pixel(byte grayscale) : this(grayscale, grayscale, grayscale, 255, true)
        {
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Pixel))
            {
                return false;
            }

            var other = (Pixel) obj;

            // IsGrayscale takes part in equality, so Pixel(128) never equals Pixel(128, 128, 128)
            // even though every channel matches.
            return this.IsGrayscale == other.IsGrayscale &&
                   this.A == other.A &&
                   this.R == other.R &&
                   this.G == other.G &&
                   this.B == other.B;
        }

        public bool Equals(Pixel other)
        {
            return this.R == other.R && this.G == other.G && this.B == other.B && this.A == other.A && this.IsGrayscale == other.IsGrayscale;
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 overflows int after a few fields; unchecked lets it wrap instead
            // of throwing under a checked build. Any field added to Equals must also be mixed in
            // here.
            unchecked
            {
                var hashCode = this.R.GetHashCode();
                hashCode = (hashCode * 397) ^ this.G.GetHashCode();
                hashCode = (hashCode * 397) ^ this.B.GetHashCode();
                hashCode = (hashCode * 397) ^ this.A.GetHashCode();
                hashCode = (hashCode * 397) ^ this.IsGrayscale.GetHashCode();
                return hashCode;
            }
        }

        public override string ToString()
        {
            // IsGrayscale is not printed, so two unequal pixels can produce the same text.
            return $"({this.R}, {this.G}, {this.B}, {this.A})";
        }
    }
}
