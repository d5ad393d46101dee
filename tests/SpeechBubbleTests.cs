using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BeldaRex;
using BrataTia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class SpeechBubbleTests
    {
        /// <summary>
        /// The speech bubbles the title editor loads (TitleTextBox.LoadSpeechBubbles; a speech
        /// bubble title takes the sixth): the program's built satellite, en-GB/Zu3D.resources.dll
        /// (copied here from Start's output), holds at least six under /speechbubbles/, each JSON
        /// with every member ZuSpeechBubble serialises. ZuSpeechBubble itself needs WPF to load one.
        /// </summary>
        [Fact]
        public void SatelliteHoldsTheSpeechBubblesAsZuSpeechBubbleJson()
        {
            Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "en-GB", "Zu3D.resources.dll"));
            var members = new[] { typeof(ZuSpeechBubble), typeof(ZuPathBuilder) }
                .SelectMany(t => t.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => m.GetCustomAttribute<JsonPropertyAttribute>() == null ? null : m.GetCustomAttribute<JsonPropertyAttribute>().PropertyName ?? m.Name)
                .Where(name => name != null).ToList();
            Assert.Contains("PathSegments", members);

            var bubbles = TitleTextBox.GetResourceNames("SpeechBubbles");
            Assert.True(bubbles.Count >= 6, bubbles.Count + " speech bubbles");
            foreach (DictionaryEntry bubble in bubbles)
            {
                JObject json = JObject.Parse(new StreamReader((Stream)bubble.Value).ReadToEnd());
                Assert.All(members, name => Assert.True(json[name] != null, bubble.Key + " has no " + name));
            }
        }
    }
}
