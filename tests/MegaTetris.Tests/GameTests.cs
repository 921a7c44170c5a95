/*
 * Tests drive a real Game1 from outside, using reflection to reach its private fields and its
 * Update and Draw methods. Each test gets a fresh game from the constructor, which first deletes
 * the settings file so the game starts from default config. Step feeds held keys and a chosen time
 * into one Update. Place and LandUprightInColumnZero put pieces in position, and Field, Piece and
 * Get read back the result. LastSound reads MonoGame's pool of playing sound instances, and
 * CountPixels reads the drawn back buffer, so sound and screen can be checked alongside the game
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Xunit;

// One game window at a time, and the settings file is shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MegaTetris.Tests
{
    /// <summary>
    /// Drives a real Game1 with its built content: needs a display (xvfb-run) and
    /// ALSOFT_DRIVERS=null where there is no sound card. Keys go into MonoGame's own key list,
    /// which SDL's key events fill in a running game.
    /// </summary>
    public sealed class GameTests : IDisposable
    {
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Reflects into Keyboard's static key list on every read, so anything added here is what
        /// the game sees as held until it is cleared.
        /// </summary>
        static List<Keys> Pressed => (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        static readonly Type soundDevice = typeof(SoundEffect).Assembly.GetType("Microsoft.Xna.Framework.Audio.OpenALSoundController");
        static readonly Type soundPool = typeof(SoundEffect).Assembly.GetType("Microsoft.Xna.Framework.Audio.SoundEffectInstancePool");
        Game1 game;

        public GameTests()
        {
            // Starting with no settings file gives every test the default record and window state;
            // Dispose deletes the file again so a saved file never leaks into the next test.
            SaveLoadManagerTests.WriteSettingsFile(null);
            game = Start();
        }

        public void Dispose()
        {
            game.Dispose();
            SaveLoadManagerTests.WriteSettingsFile(null);
        }

        static Game1 Start()
        {
            // MonoGame closes its sound device with each disposed game and opens it once a process.
            soundDevice.GetMethod("EnsureInitialized", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            var game = new Game1(); // as Program creates it
            // One frame lets the game load its content and reach a playable state before any test
            // steps it.
            game.RunOneFrame();
            return game;
        }

        T Get<T>(string field) => (T)typeof(Game1).GetField(field, Hidden).GetValue(game);
        List<Part> Field => Get<List<Part>>("falledParts");
        Tetromino Piece => Get<Tetromino>("tetromino");

        /// <summary>
        /// Replaces the game's current piece, so the test decides its shape and position instead of
        /// the random next piece.
        /// </summary>
        Tetromino Place(Tetromino piece)
        {
            typeof(Game1).GetField("tetromino", Hidden).SetValue(game, piece);
            return piece;
        }

        /// <summary>One Update at this millisecond of the second, with these keys held.</summary>
        void Step(int ms, params Keys[] keys)
        {
            // Keys are released right after the Update, so the next Step sees them as not held
            // unless it passes them again; the F5 test relies on that release to allow a second
            // toggle.
            Pressed.AddRange(keys);
            typeof(Game1).GetMethod("Update", Hidden).Invoke(game, new object[] { new GameTime(TimeSpan.FromMilliseconds(ms), TimeSpan.Zero) });
            Pressed.Clear();
        }

        SoundEffect LastSound()
        {
            var playing = (IList)soundPool.GetField("_playingInstances", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The last instance in the playing list is taken as the sound started most recently;
            // with nothing playing the result is null.
            return playing.Count == 0 ? null : (SoundEffect)typeof(SoundEffectInstance).GetField("_effect", Hidden).GetValue(playing[playing.Count - 1]);
        }

        /// <summary>Draws a frame and counts the pixels of this colour inside a rectangle of virtual units.</summary>
        int CountPixels(Rectangle area, Func<Color, bool> match)
        {
            // Draw is called directly so the back buffer holds the current state without running a
            // full frame.
            typeof(Game1).GetMethod("Draw", Hidden).Invoke(game, new object[] { new GameTime() });
            var buffer = game.GraphicsDevice.PresentationParameters;
            var pixels = new Color[buffer.BackBufferWidth * buffer.BackBufferHeight];
            game.GraphicsDevice.GetBackBufferData(pixels);
            // Scales virtual units to real pixels, e.g. on a 640×512 buffer both scales are 0.5
            // and the rectangle (650, 10, 620, 160) covers pixels x 325..634 and y 5..84.
            float scaleX = buffer.BackBufferWidth / 1280f, scaleY = buffer.BackBufferHeight / 1024f;
            int count = 0;
            for(int y = (int)(area.Top * scaleY); y < (int)(area.Bottom * scaleY); y++)
                for(int x = (int)(area.Left * scaleX); x < (int)(area.Right * scaleX); x++)
                    count += match(pixels[y * buffer.BackBufferWidth + x]) ? 1 : 0;
            return count;
        }

        static readonly Color background = new Color(221, 255, 254), border = new Color(40, 40, 60),
            picture = new Color(150, 150, 170), pauseIcon = new Color(255, 200, 0);

        /// <summary>Lands an upright I piece in column 0, on the floor or on what the field holds.</summary>
        Tetromino LandUprightInColumnZero()
        {
            var piece = new Tetromino(0);
            piece.Turn();
            for(int i = 0; i < 3; i++)
                piece.Move(Directions.Left);
            // Moves that would leave the field or hit a part are refused, so extra Down calls just
            // leave the piece resting on whatever is lowest in column 0.
            for(int i = 0; i < 21; i++) // more than the field's height
                piece.Move(Directions.Down);
            Array.Reverse(piece.Parts); // cells bottom-up, so only the game's sort checks rows top-down
            return Place(piece);
        }

        [Fact]
        public void WindowShowsFieldScoresInstructionsAndPicture()
        {
            Assert.True(CountPixels(new Rectangle(20, 100, 600, 900), c => c == border) > 20000);
            Assert.True(CountPixels(new Rectangle(650, 780, 620, 240), c => c == picture) > 20000);
            Assert.True(CountPixels(new Rectangle(650, 10, 620, 160), c => c != background) > 200); // scores and record
            Assert.True(CountPixels(new Rectangle(650, 260, 620, 500), c => c != background) > 2000); // instructions
        }

        [Fact]
        public void PieceFallsByItselfOnTheFallTicks()
        {
            var piece = Place(new Tetromino(3)); // O piece, rows -2 and -1
            // No fall is expected at 16 ms, but one is expected by 275 ms.
            Step(16);
            Assert.Equal(-2, piece.Parts[0].Y);
            Step(275);
            Assert.Equal(-1, piece.Parts[0].Y);
        }

        [Fact]
        public void ArrowKeysMoveTurnAndBoostThePiece()
        {
            var piece = Place(new Tetromino(0));
            Step(150, Keys.Left);
            Assert.Equal(new Point(2, -1), piece.Parts[0]);
            Step(150, Keys.Right);
            Assert.Equal(new Point(3, -1), piece.Parts[0]);
            Step(25, Keys.Down);
            Assert.Equal(new Point(3, 0), piece.Parts[0]);
            Step(150, Keys.Up);
            Assert.Equal(new[] { new Point(3, 0), new Point(3, 1), new Point(3, 2), new Point(3, 3) }, piece.Parts);
        }

        [Fact]
        public void PPausesThePieceAndShowsTheIcon()
        {
            var piece = Place(new Tetromino(3));
            var spawn = (Point[])piece.Parts.Clone();
            Step(150, Keys.P);
            // While paused, neither the fall tick nor the Left key moves the piece.
            Step(275);
            Step(150, Keys.Left);
            Assert.Equal(spawn, piece.Parts);
            Assert.True(CountPixels(new Rectangle(200, 400, 240, 240), c => c == pauseIcon) > 10000);

            Step(150, Keys.P);
            Step(275);
            // Unpausing resumes the fall: the same 275 ms tick now lowers the piece one row.
            Assert.Equal(spawn[0] + new Point(0, 1), piece.Parts[0]);
        }

        [Fact]
        public void RRestartsWithAnEmptyFieldThatPiecesStillCollideWith()
        {
            Field.Add(new Part(0, new Point(0, 19)));
            typeof(Game1).GetField("scores", Hidden).SetValue(game, 45UL);
            Step(150, Keys.R);
            Assert.Empty(Field);
            Assert.Equal(0UL, Get<ulong>("scores"));
            Field.Add(new Part(0, new Point(0, 19)));
            // The assertion holds only if Tetromino.IsValidPoint still reads the very list the
            // game holds after restart, so the restart must empty the list in place, not swap in a
            // new one.
            Assert.False(Tetromino.IsValidPoint(new Point(0, 19)));
        }

        [Fact]
        public void F5TogglesFullScreenAndBack()
        {
            Step(16, Keys.F5);
            // Holding F5 across two Updates must toggle only once, so the screen is full after
            // both.
            Step(33, Keys.F5); // a press lasts frames: still held, no second toggle
            Assert.True(game.GraphicsDevice.PresentationParameters.IsFullScreen);
            Assert.Equal(1024, game.GraphicsDevice.PresentationParameters.BackBufferWidth);
            // An Update with no keys releases F5; only then does the next press toggle back.
            Step(50);
            Step(66, Keys.F5);
            Assert.False(game.GraphicsDevice.PresentationParameters.IsFullScreen);
            Assert.Equal(627, game.GraphicsDevice.PresentationParameters.BackBufferWidth);
        }

        [Fact]
        public void LandedPieceSettlesWithTheFallSoundAndTheNextPieceComes()
        {
            var piece = LandUprightInColumnZero();
            var landed = (Point[])piece.Parts.Clone();
            Step(16);
            // Settled parts keep the landed cells and take the piece's number 0, and a landing
            // with no full row scores nothing.
            Assert.Equal(landed, Field.Select(part => part.Position));
            Assert.All(Field, part => Assert.Equal(0, part.Number));
            Assert.NotSame(piece, Piece);
            Assert.Equal(0UL, Get<ulong>("scores"));
            Assert.Same(Get<SoundEffect>("fall"), LastSound());
        }

        [Theory]
        [InlineData(1, 15UL)]
        [InlineData(2, 45UL)]
        [InlineData(3, 135UL)]
        [InlineData(4, 405UL)]
        public void FullRowsClearRowsAboveDropAndScoreWithTheHitSound(int fullRows, ulong score)
        {
            // Rows 16 to 19 wait for the I piece in column 0: the lowest fullRows of them are
            // full once it lands, the others hold one part in column 5. A marker sits at (9, 15).
            for(int y = 16; y < 20; y++)
                for(int x = 1; x < 10; x++)
                    if(y >= 20 - fullRows || x == 5)
                        Field.Add(new Part(1, new Point(x, y)));
            Field.Add(new Part(6, new Point(9, 15)));
            LandUprightInColumnZero();

            // Example with fullRows = 2: rows 18 and 19 become full and are removed, and
            // everything above drops two rows, so the marker goes from (9, 15) to (9, 17) and rows
            // 16–17 go to 18–19, which is the expected list built below.
            Step(16);

            var expected = new List<Point> { new Point(9, 15 + fullRows) };
            for(int y = 16 + fullRows; y < 20; y++)
                expected.AddRange(new[] { new Point(0, y), new Point(5, y) });
            // Sorting by Y*10+X orders cells row by row because X is always below 10, so both
            // sides compare in the same order.
            Assert.Equal(expected.OrderBy(p => p.Y * 10 + p.X), Field.Select(part => part.Position).OrderBy(p => p.Y * 10 + p.X));
            Assert.Equal(score, Get<ulong>("scores"));
            // Starting from the default record, the new score becomes the record.
            Assert.Equal(score, Get<Config>("config").Record);
            Assert.Same(Get<SoundEffect>("hit"), LastSound());
        }

        [Fact]
        public void RecordStaysWhenTheScoreIsBelowIt()
        {
            Get<Config>("config").Record = 1000;
            for(int x = 1; x < 10; x++)
                Field.Add(new Part(1, new Point(x, 19)));
            LandUprightInColumnZero();
            Step(16);
            // One cleared row scores 15, which stays under the record of 1000, so the record is
            // kept.
            Assert.Equal(15UL, Get<ulong>("scores"));
            Assert.Equal(1000UL, Get<Config>("config").Record);
        }

        [Fact]
        public void NewPieceThatCannotBePlacedEndsTheGame()
        {
            Field.Add(new Part(0, new Point(4, -1))); // every spawn shape takes this cell
            LandUprightInColumnZero();
            Step(16);
            Assert.True(Get<bool>("isFailed"));
            Assert.Same(Get<SoundEffect>("gameOver"), LastSound());
            Assert.True(CountPixels(new Rectangle(10, 464, 620, 110), c => c.R > 200 && c.G < 80 && c.B < 80) > 500); // "Game over!"

            var next = (Point[])Piece.Parts.Clone();
            // After game over the fall tick no longer moves the next piece.
            Step(275);
            Assert.Equal(next, Piece.Parts);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EscapeSavesWhatTheNextStartRestores(bool fullScreen)
        {
            Get<Config>("config").Record = 405;
            // The window position is set first so the save has a known value to restore; the check
            // below is made only for the windowed start.
            game.Window.Position = new Point(120, 90);
            if(fullScreen)
                Step(16, Keys.F5);
            Pressed.Add(Keys.Escape);
            game.RunOneFrame(); // the game's own frame reads Escape, exits and saves
            Pressed.Clear();
            game.Dispose();

            // A fresh game reads the file Escape wrote, so the record and screen mode must survive
            // a full restart.
            game = Start();
            Assert.Equal(405UL, Get<Config>("config").Record);
            Assert.Equal(fullScreen, game.GraphicsDevice.PresentationParameters.IsFullScreen);
            if(!fullScreen)
                Assert.Equal(new Point(120, 90), game.Window.Position);
        }
    }
}
