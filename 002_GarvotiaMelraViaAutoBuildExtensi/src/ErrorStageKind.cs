/*
 * Pairs an error's stage and kind as a value key, built from two strings or an ErrorEntry, so
 * equal pairs compare equal and hash alike; the hash XORs both string hashes, treating null as
 * zero.
 */
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension
{
	public class ErrorStageKind
	{
		public ErrorStageKind(string stage, string kind)
		{
			Stage = stage;
			Kind = kind;
		}

		public ErrorStageKind(ErrorEntry entry)
			: this(entry.Stage, entry.Kind)
		{
		}

		public string Stage { get; }
		public string Kind { get; }

		public override bool Equals(object obj)
		{
			var other = obj as ErrorStageKind;
			return other?.Stage == Stage && other?.Kind == Kind;
		}

		public override int GetHashCode()
		{
			return (Stage?.GetHashCode() ?? 0) ^ (Kind?.GetHashCode() ?? 0);
		}
	}
}
