/*
 * Turns a plain-text script, one command per line, into calls on a Round. Run trims each line,
 * skips blank lines and lines starting with '#', splits the rest on whitespace and hands the words
 * to Play together with the round built so far. Play returns the round, so the 'players N' line
 * creates it and every later command acts on that same instance. Any parse error comes back as a
 * FormatException, which Run rewraps with the one-based line number and the line text. The round
 * is always disposed when Run ends, whether it ends normally or by an exception.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace EvilTim.Example
{
    /// <summary>
    /// Plays a scenario file's lines on a Round. Public, so the tests can play scenarios of their
    /// own through the same parser the start uses.
    /// </summary>
    public static class Scenario
    {
        /// <summary>
        /// Stops at the first line it cannot play, with a FormatException naming that line; the
        /// lines before it have been played by then, as a player would have seen them.
        /// </summary>
        public static void Run(string[] lines, Action<string> print)
        {
            // Starts null, and only a 'players' line sets it, which is why Play rejects every
            // other command until one has been seen.
            Round round = null;
            try
            {
                for (var i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    try
                    {
                        // A null separator array splits on any whitespace, and RemoveEmptyEntries
                        // drops the gaps left by repeated spaces, so 'hit   1' gives two words.
                        // The words array is never empty here, because blank lines were skipped
                        // above.
                        round = Play(round, line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries), print);
                    }
                    catch (FormatException e)
                    {
                        throw new FormatException($"line {i + 1} ({line}): {e.Message}");
                    }
                }
            }
            finally
            {
                // Disposing in finally releases a round that was already built even when a later
                // line throws.
                round?.Dispose();
            }
        }

        private static Round Play(Round round, string[] words, Action<string> print)
        {
            // This check comes before the switch, so every case other than players can use round
            // without a null check of its own.
            if (words[0] != "players" && round == null) throw new FormatException("the round starts with 'players N'");
            switch (words[0])
            {
                case "players":
                    Arguments(words, 1);
                    // A second players line is refused rather than replacing the round, so only
                    // one round is ever built and disposed.
                    if (round != null) throw new FormatException("the round has started already");
                    var players = Integer(words[1]);
                    if (players < 1) throw new FormatException("a round needs at least one player");
                    return new Round(players, print);
                case "spawn":
                    Arguments(words, 4);
                    if (words[1] != "inside" && words[1] != "outside") throw new FormatException($"'{words[1]}' is neither inside nor outside");
                    // The second word only chooses the side; Position then reads words 2 to 4 as
                    // X, Y and Z.
                    round.Spawn(words[1] == "outside", Position(words, 2));
                    break;
                case "move":
                    // move takes four arguments, or five when the fifth is the literal 'outside'.
                    // That is why words.Length == 6 below stands for the outside flag.
                    if (words.Length != 5 && !(words.Length == 6 && words[5] == "outside")) throw new FormatException("expected: move P X Y Z [outside]");
                    round.Move(Player(round, words[1]), Position(words, 2), words.Length == 6);
                    break;
                case "noise":
                    Arguments(words, 3);
                    round.Noise(Position(words, 1));
                    break;
                case "hit":
                    Arguments(words, 1);
                    round.Hit(Player(round, words[1]));
                    break;
                case "stun":
                    Arguments(words, 1);
                    round.Stun(Number(words[1]));
                    break;
                case "wait":
                    Arguments(words, 1);
                    round.Wait(Number(words[1]));
                    break;
                default:
                    throw new FormatException($"unknown command '{words[0]}'");
            }
            return round;
        }

        private static void Arguments(string[] words, int count)
        {
            // For example, 'hit' with no argument gives "'hit' takes 1 argument(s), not 0".
            if (words.Length - 1 != count) throw new FormatException($"'{words[0]}' takes {count} argument(s), not {words.Length - 1}");
        }

        private static Vector3 Position(string[] words, int first) =>
            new Vector3(Number(words[first]), Number(words[first + 1]), Number(words[first + 2]));

        private static int Player(Round round, string text)
        {
            var player = Integer(text);
            // Valid ids run from 0 to Players.Length - 1. With 3 players, 'hit 3' fails with
            // "players 0 to 2".
            if (player < 0 || player >= round.Players.Length) throw new FormatException($"there is no player {player} (players 0 to {round.Players.Length - 1})");
            return player;
        }

        private static float Number(string text)
        {
            // InvariantCulture makes '1.5' parse the same way whatever the machine's locale.
            // NumberStyles.Float allows a sign, an exponent and surrounding spaces, but no
            // thousands separators.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) throw new FormatException($"'{text}' is not a number");
            return value;
        }

        private static int Integer(string text)
        {
            // NumberStyles.Integer allows no decimal point, so '2.0' is refused.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) throw new FormatException($"'{text}' is not a whole number");
            return value;
        }
    }
}
