/*
 * Scrambles a 600-pixel, 24-bit block with the sequence from seed 2024. Reversing with a freshly
 * generated 2024 sequence must restore the block, and the 2025 sequence must not.
 */
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace ReversibleMosaic.Tests
{
    public class ScrambleTests
    {
        [Fact]
        public void ScrambledBlockComesBackOnlyWithSamePassword()
        {
            MainWindow window = new MainWindow();
            // randomSwapReverse is private and static, so it is found by reflection and invoked
            // with a null target.
            MethodInfo reverse = typeof(MainWindow).GetMethod("randomSwapReverse", BindingFlags.NonPublic | BindingFlags.Static);
            int pixels = 30 * 20;
            byte[] block = new byte[pixels * 3];
            // Fills the block with varying bytes so that moving pixels visibly changes the array.
            for (int i = 0; i < block.Length; i++) block[i] = (byte)(i * 7 % 251);

            byte[] scrambled = window.randomSwap(block, window.getRandomSequence(2024, pixels), 24);
            Assert.NotEqual(block, scrambled);

            List<int> samePassword = window.getRandomSequence(2024, pixels);
            List<int> otherPassword = window.getRandomSequence(2025, pixels);
            Assert.Equal(block, (byte[])reverse.Invoke(null, new object[] { scrambled, samePassword, 24 }));
            Assert.NotEqual(block, (byte[])reverse.Invoke(null, new object[] { scrambled, otherPassword, 24 }));
        }
    }
}
