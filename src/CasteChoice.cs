/*
 * A small value type naming one caste dropdown entry, compared by kind and by caste object
 * identity, so two choices for the same caste instance match.
 */
namespace SeldeTor
{
    /// <summary>One entry a pawn's caste dropdown can stand for. Only a caste choice keeps its caste.</summary>
    public readonly struct CasteChoice : System.IEquatable<CasteChoice>
    {
        public readonly CasteChoiceKind Kind;
        public readonly Caste Caste;

        public CasteChoice(CasteChoiceKind kind, Caste caste = null)
        {
            Kind = kind;
            // Non-caste kinds drop any caste passed in, so a Casteless choice built with a caste
            // equals a plain Casteless choice.
            Caste = kind == CasteChoiceKind.Caste ? caste : null;
        }

        public bool Equals(CasteChoice other)
        {
            return Kind == other.Kind && ReferenceEquals(Caste, other.Caste);
        }

        public override bool Equals(object obj)
        {
            return obj is CasteChoice other && Equals(other);
        }

        public override int GetHashCode()
        {
            // A caste-less kind hashes as its kind times 397 XOR 0, and equal choices share one
            // caste reference, hence one id.
            return (int)Kind * 397 ^ (Caste?.id ?? 0);
        }

        public override string ToString()
        {
            if (Kind != CasteChoiceKind.Caste)
            {
                return Kind.ToString();
            }
            return "Caste(" + Caste?.label + ")";
        }
    }
}
