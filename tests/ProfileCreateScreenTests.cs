/*
 * Tests that the hero-name and email validators accept good values and refuse bad ones. A refusal
 * counts either as a false return or as the NullReferenceException that MessageBoxHelper.Show
 * throws while no game is running.
 */
using System;
using SquareHeroes.Menu;
using Xunit;

namespace SquareHeroes.Tests
{
    public class ProfileCreateScreenTests
    {
        /// <summary>
        /// A refused value shows a message box, which needs a running game; without one,
        /// reaching MessageBoxHelper.Show is the refusal.
        /// </summary>
        static bool Refused(Func<bool> validate)
        {
            try
            {
                return !validate();
            }
            catch (NullReferenceException e) when (SquareHeroesGame.Instance == null)
            {
                // Any other null reference returns false, so the assertion fails and the error
                // does not pass as a refusal.
                return e.StackTrace.Contains("MessageBoxHelper.Show");
            }
        }

        [Fact]
        public void GoodHeroNamesAndEmailsAreAccepted()
        {
            // Hyphens, underscores, spaces, a leading digit and exactly fifteen characters are all
            // allowed.
            foreach (string name in new[] { "Bob", "Ann-Marie_2", "9 Lives", "FifteenCharsXYZ" })
                Assert.True(ProfileCreateScreen.ValidateNewGametag(name), name);
            foreach (string email in new[] { "a@b.co", "first.last@mail.example.org" })
                Assert.True(ProfileCreateScreen.ValidateEmail(email), email);
        }

        [Fact]
        public void BadHeroNamesAndEmailsAreRefused()
        {
            // Refused are blanks, two or sixteen characters, a leading underscore, a '!', and
            // "guest" in either case.
            foreach (string name in new[] { null, "  ", "Al", "SixteenCharsXYZW", "_Bob", "Bob!", "guest", "Guest" })
                Assert.True(Refused(() => ProfileCreateScreen.ValidateNewGametag(name)), name ?? "null");
            foreach (string email in new[] { null, "", "ab.co", "@b.co", "a@b", "a@.co", "a@b.co.", "a b@c.co", "a@b@c.co" })
                Assert.True(Refused(() => ProfileCreateScreen.ValidateEmail(email)), email ?? "null");
        }
    }
}
