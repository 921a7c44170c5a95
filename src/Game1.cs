/*
 * Runs the game loop. Update reads the keyboard and moves or turns the falling tetromino on
 * millisecond ticks. When the piece lands, Update copies its cells into falledParts, clears full
 * rows, scores, and spawns the next piece. Draw renders everything in a fixed 1280×1024 space that
 * matrix scales to the window. falledParts is the same list object Tetromino uses for collision,
 * so it is only ever cleared, not replaced. Config is loaded in LoadContent, changed by F5 and by
 * a new record, and saved on exit.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace MegaTetris
{
    public class Game1 : Game
    {
        /// <summary>
        /// Periods in milliseconds, compared with the 0–999 millisecond component of the game time,
        /// so an action fires only on a frame whose component is a multiple; with 275, gravity can
        /// step at 0, 275, 550 and 825 each second.
        /// </summary>
        const int tetraminoSpeed = 275;
        const int movingSpeed = 75;
        const int boostSpeed = 25;

        private Config config = new Config();
        /// <summary>
        /// Virtual drawing space: every Draw coordinate uses these units and matrix scales them to
        /// the back buffer.
        /// </summary>
        private readonly Vector2 gameSize = new Vector2(1280, 1024);
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        Matrix matrix;
        Vector2 screenSize;
        Point partSize = new Point(64);
        Tetromino tetromino = new Tetromino(0);
        /// <summary>
        /// Cells of landed pieces; Initialize gives this same list to Tetromino.FalledParts, so
        /// cells added here block later moves and turns.
        /// </summary>
        List<Part> falledParts = new List<Part>();

        Texture2D border_tex;
        Texture2D part_tex;
        Texture2D picture;
        Texture2D pause_ico;
        SpriteFont font;
        SpriteFont gameOver_font;
        SoundEffect gameOver;
        SoundEffect hit;
        SoundEffect fall;

        /// <summary>
        /// Index into Tetromino.Stages of the piece that spawns after the current one lands.
        /// </summary>
        int nextTetromino;
        ulong scores;
        bool isPause;
        bool isFailed;
        /// <summary>
        /// Kept so F5 toggles once per press instead of every frame while held.
        /// </summary>
        KeyboardState previousKeyboard;

        public Game1()
        {
            Window.IsBorderless = true;
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            Window.Title = "Mega tetris";
            IsMouseVisible = true;

            Exiting += OnExit;
        }

        /// <summary>
        /// Clears the list in place so Tetromino.FalledParts keeps pointing at the same object.
        /// </summary>
        private void newGame()
        {
            falledParts.Clear();
            isPause     = false;
            isFailed    = false;
            scores      = 0;

            Random rnd = new Random();
            nextTetromino = rnd.Next(Tetromino.Stages.Length);
            tetromino = new Tetromino(rnd.Next(Tetromino.Stages.Length));
        }

        protected override void Initialize()
        {
            SoundEffect.MasterVolume = 1;
            // Must come before any move or turn, because IsValidPoint reads this list.
            Tetromino.FalledParts = this.falledParts;
            newGame();
            base.Initialize();
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);

            part_tex     = Content.Load<Texture2D>("textures/part");
            border_tex   = Content.Load<Texture2D>("textures/border");
            pause_ico    = Content.Load<Texture2D>("textures/pause");
            picture      = Content.Load<Texture2D>("textures/did");
            font         = Content.Load<SpriteFont>("fonts/font");
            gameOver_font = Content.Load<SpriteFont>("fonts/gameOver_font");
            fall         = Content.Load<SoundEffect>("sounds/fall");
            gameOver     = Content.Load<SoundEffect>("sounds/gameover");
            hit          = Content.Load<SoundEffect>("sounds/hit");

            // LoadData falls back to defaults on a missing or unreadable file; ToggleFullScreen
            // then applies the saved mode and position and sets matrix and partSize.
            config = SaveLoadManager.LoadData();
            ToggleFullScreen();
        }

        protected override void Update(GameTime gameTime)
        {
            var keyboard = Keyboard.GetState();
            // Milliseconds is the 0–999 part of the time, not the total: at 2.150 s it is 150, and
            // 150 % 75 == 0, so a held Left moves the piece; at 2.151 s it does not.
            int ms = gameTime.TotalGameTime.Milliseconds;

            // Only one of these commands is handled per frame, and they run before the pause
            // check, so exit, restart and pause still work while paused or after game over.
            if(GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed ||
                keyboard.IsKeyDown(Keys.Escape))
            {
                Exit();
            }
            else if(keyboard.IsKeyDown(Keys.R) && ms % movingSpeed == 0) // Restart
            {
                newGame();
            }
            else if(keyboard.IsKeyDown(Keys.F5) && previousKeyboard.IsKeyUp(Keys.F5)) // ToggleFullScreen, once a press
            {
                config.IsFullScreen = !(config.IsFullScreen);
                ToggleFullScreen();
            }
            else if(keyboard.IsKeyDown(Keys.P) && ms % movingSpeed == 0) // Pause
            {
                isPause = !isPause;
            }
            // Saved every frame so the next frame can tell a fresh F5 press from a held key.
            previousKeyboard = keyboard;

            // A paused or lost game skips steering and gravity; newGame clears both flags.
            if(isPause || isFailed)
                return;

            // Only one steering key acts per frame; Down uses the 25 ms period, which matches 40
            // millisecond values per second against 14 for 75.
            if(keyboard.IsKeyDown(Keys.Up) && ms % movingSpeed == 0) // Turn tetromino
            {
                tetromino.Turn();
            }
            else if(keyboard.IsKeyDown(Keys.Left) && ms % movingSpeed == 0) // Tetromino to left
            {
                tetromino.Move(Directions.Left);
            }
            else if(keyboard.IsKeyDown(Keys.Right) && ms % movingSpeed == 0) // Tetromino to right
            {
                tetromino.Move(Directions.Right);
            }
            else if(keyboard.IsKeyDown(Keys.Down) && ms % boostSpeed == 0) // Boost falling
            {
                tetromino.Move(Directions.Down);
            }

            // Gravity is separate from the keys, so at 275 ms with Down held the piece can drop
            // two rows in one frame.
            if(ms % tetraminoSpeed == 0)
                tetromino.Move(Directions.Down); // Falling of tetromino to down

            // If tetromino is falled...
            if(tetromino.IsFalled)
            {
                // Each cell keeps the piece number, which later selects its colour.
                foreach(Point pos in tetromino.Parts)
                {
                    falledParts.Add(new Part(tetromino.Number, pos)); // Fix tetromino
                }

                // Collect the lines to check, each line once.
                List<int> linesToCheck = new List<int>();
                foreach(Point pos in tetromino.Parts)
                {
                    if(linesToCheck.IndexOf(pos.Y) == -1)
                    {
                        linesToCheck.Add(pos.Y);
                    }
                }
                // Ascending order clears upper rows first; clearing a row only shifts rows above
                // it, so lower rows still in the list keep their Y. For example, if rows 17 and 18
                // are full, clearing 17 moves rows 0–16 down, and row 18 is untouched and is
                // cleared next.
                linesToCheck.Sort();

                // Starts at 5 and triples for each cleared row: one row gives 15, two give 45,
                // three 135, four 405. A value of 5 means no row was cleared.
                uint multiplicityOfRemovelines = 5;
                foreach(int lineOfCheck in linesToCheck)
                { // Check full lines
                    List<Part> fullLine = new List<Part>(); // Collecting of full line to here
                    for(int i = 0; i < falledParts.Count; i++)
                    { // Find full line
                        // Ten or more cells on this row are treated as a full row across the 10
                        // columns.
                        if(falledParts[i].Position.Y == lineOfCheck)
                            fullLine.Add(falledParts[i]);
                    }

                    // If line is full...
                    if(fullLine.Count >= 10)
                    {
                        for(int i = 0; i < 10; i++)
                        {
                            // Remove matches by position through Part.Equals, deleting one stored
                            // cell for each of the row's ten positions.
                            falledParts.Remove(fullLine[i]); // ... Remove it...
                        }
                        for(int i = 0; i < falledParts.Count; i++)
                        {
                            // Y grows downward, so a smaller Y lies above the cleared row; those
                            // cells drop by one.
                            if(falledParts[i].Position.Y < lineOfCheck) // ... Move on down old parts of figures ...
                            {
                                falledParts[i] = new Part( falledParts[i].Number,
                                                     falledParts[i].Position +
                                                 new Point(0, 1) );
                            }
                        }
                        multiplicityOfRemovelines *= 3; // Update multiplicity
                    }
                }

                if(multiplicityOfRemovelines > 5) // If need play hitting sound...
                {
                    scores += multiplicityOfRemovelines; // .. Update scores
                    hit.Play(); // ... Play
                }

                if(scores > config.Record) // If need attention to record...
                    config.Record = scores; // ... Update record
                
                // Create new tetromino
                tetromino = new Tetromino(nextTetromino);
                // Chosen after the new piece is built from the previous choice, so nextTetromino
                // always names the upcoming piece.
                nextTetromino = new Random().Next(Tetromino.Stages.Length);

                // Spawn cells sit in rows -2 and -1, which IsValidPoint accepts, so this fails
                // only when a landed cell already occupies a spawn position.
                foreach(Point part in tetromino.Parts)
                {
                    if(!Tetromino.IsValidPoint(part)) // If a part can't be placed to field...
                    {
                        isFailed = true;
                        // Returning here skips the fall sound; the hit sound may already have
                        // played this frame.
                        gameOver.Play();
                        return;
                    }
                }

                if(multiplicityOfRemovelines == 5) // If need play only falling sound...
                    fall.Play();

            }
        }

        protected override void Draw(GameTime gameTime)
        {
            // Between Begin and End, everything is in 1280×1024 units scaled by matrix; the
            // playing field is the left 640 units.
            GraphicsDevice.Clear(new Color(221, 255, 254));

            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, matrix);
            spriteBatch.Draw(border_tex, new Rectangle(0, 0, 640, (int)gameSize.Y), Color.White); // Field
            spriteBatch.Draw(picture, new Rectangle(640, 774, 640, 250), Color.White); // Picture
            spriteBatch.DrawString(font,
                String.Format("Scores: {0}\nRecord: {1}", scores, config.Record),
                new Vector2(650, 10), Color.DodgerBlue); // Scores and record
            spriteBatch.DrawString(font, "Insctruction:",
                new Vector2(650, 180), Color.Orange); // Instruction title
            spriteBatch.DrawString(font,
@"Arrows left and right - move 
horizontaly.
Arrow up - turn figure.
Arrow down - boost.
F5 - full screen
P - pause
R - restart game
Escape - exit",
                new Vector2(650, 260), Color.Indigo);

            // Draw tetromino
            foreach(Point pos in tetromino.Parts)
            {
                if(pos.Y >= 0) // We can't draw of part, if it outside field
                    spriteBatch.Draw(part_tex, new Rectangle(CalcPos(pos), partSize), Tetromino.Colors[tetromino.Number]);

            }

            // Draw falled parts
            foreach(Part part in falledParts)
                spriteBatch.Draw(part_tex,
                            new Rectangle(CalcPos(part.Position), partSize),
                            Tetromino.Colors[part.Number]);

                // The foreach above covers only its single Draw call, so this status check runs
                // once per frame despite its indentation.
                if(isFailed)
                    spriteBatch.DrawString(gameOver_font,
                        "Game over!",
                        new Vector2(10, gameSize.Y / 2 - 48),
                        Color.Red);
                else if(isPause)
                {
                    Point scrSize = new Point(640, (int)gameSize.Y);
                    Point icoSize = new Point(256);
                    // Centres the 256-unit icon in the 640×1024 field: (320, 512) − (128, 128)
                    // puts it at (192, 384).
                    spriteBatch.Draw(pause_ico, new Rectangle(scrSize/new Point(2, 2) - icoSize/new Point(2, 2), icoSize), Color.White);
                }

            spriteBatch.End();
            base.Draw(gameTime);
        }

        private void OnExit(object sender, System.EventArgs e)
        {

            // Stored so windowed mode reopens at the same place on the next run.
            config.X = Window.Position.X;
            config.Y = Window.Position.Y;
            SaveLoadManager.SaveData(config);
        }

        private void ToggleFullScreen()
        {
            graphics.IsFullScreen = config.IsFullScreen;
            // Reads the flag rather than flipping it, so callers set config.IsFullScreen first;
            // full screen uses a 1024×768 back buffer and windowed uses 627×560.
            if(graphics.IsFullScreen)
            {
                graphics.PreferredBackBufferWidth  = 1024;
                graphics.PreferredBackBufferHeight = 768;
            }
            else
            {
                graphics.PreferredBackBufferWidth  = 627;
                graphics.PreferredBackBufferHeight = 560;
                Window.IsBorderless = false;
                Window.Position = new Point(config.X, config.Y);
            }
            graphics.ApplyChanges();
            screenSize = new Vector2(graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight);

            // Separate X and Y factors stretch the game space to fill the buffer; windowed they
            // are about 0.49 and 0.55.
            var scaleX = screenSize.X / gameSize.X;
            var scaleY = screenSize.Y / gameSize.Y;
            matrix = Matrix.CreateScale(scaleX, scaleY, 1);
            // Integer division of the 632×1016 inner field into a 10×20 grid: 632/10 = 63 and
            // 1016/20 = 50, so cells are 63×50 units.
            partSize = new Point(632, (int)gameSize.Y - 8) / new Point(10, 20);
        }

        /// <summary>
        /// Adds a 4-unit border offset; column 9 starts at 9×63+4 = 571 and row 19 at 19×50+4 =
        /// 954.
        /// </summary>
        private Point CalcPos(Point pos) => new Point(pos.X * partSize.X + 4, pos.Y * partSize.Y + 4);
    }
}
