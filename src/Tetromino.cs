/*
 * Models the falling piece on a grid of columns 0–9 and rows 0–19, with Y growing downward and two
 * extra spawn rows, -2 and -1, above it. For each of seven shapes, Stages holds an absolute spawn
 * layout at index 0, followed by per-cell offsets that Turn adds in a cycle. Move and Turn check
 * every new cell through IsValidPoint, which tests bounds and the shared FalledParts list, and
 * they change nothing unless every cell passes. A blocked downward move sets IsFalled, which Game1
 * watches to fix the piece in place and create the next one.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace MegaTetris
{
    /// <summary>
    /// Move throws for any value other than these three.
    /// </summary>
    public enum Directions
    {
        Left,
        Right,
        Down
    }

    public sealed class Tetromino
    {
        /// <summary>
        /// Indexed by Number, so the seven entries line up with the seven shape groups in Stages.
        /// </summary>
        public static readonly Color[] Colors =
        {
            Color.Cyan, Color.Wheat, Color.Orange, Color.Brown,
            Color.Purple, Color.Red, Color.Green
        };

        /// <summary>
        /// Index 0 of each group lists absolute cells, and later entries are offsets, where entry i
        /// is added to cell i. For example, the first shape spawns at (3,-1) to (6,-1); adding
        /// entry 2 gives (3,-1), (3,0), (3,1), (3,2), a vertical bar, and adding entry 1 afterwards
        /// restores the horizontal row.
        /// </summary>
        public static readonly Tetromino[][] Stages = // Stages of tetromino rotation
        {new Tetromino[]
            { // First
                new Tetromino(new Point[]
                {
                    new Point(3, -1),
                    new Point(4, -1),
                    new Point(5, -1),
                    new Point(6, -1)
                }),
                new Tetromino(new Point[]
                {
                    new Point(0, 0),
                    new Point(1, -1),
                    new Point(2, -2),
                    new Point(3, -3)
                }),
                new Tetromino(new Point[]
                {
                    new Point(0, 0),
                    new Point(-1, 1),
                    new Point(-2, 2),
                    new Point(-3, 3)
                })
            },
        new Tetromino[]
            { // Second
                new Tetromino(new Point[]
                {
                    new Point(3, -2),
                    new Point(3, -1),
                    new Point(4, -1),
                    new Point(5, -1)
                }),
                new Tetromino(new Point[]
                {
                    new Point(-2, 1),
                    new Point(-2, 1),
                    new Point( 0, 0),
                    new Point( 0, 0)
                }),
                new Tetromino(new Point[]
                {
                    new Point( 0,  0),
                    new Point( 0,  0),
                    new Point(-1, -2),
                    new Point(-1, -2)
                }),
                new Tetromino(new Point[]
                {
                    new Point( 2, -1),
                    new Point( 2, -1),
                    new Point( 0,  0),
                    new Point( 0,  0)
                }),
                new Tetromino(new Point[]
                {
                    new Point(0, 0),
                    new Point(0, 0),
                    new Point(1, 2),
                    new Point(1, 2)
                })
            },
        new Tetromino[]
            { // Thirth
                new Tetromino(new Point[]
                {
                    new Point(5, -2),
                    new Point(3, -1),
                    new Point(4, -1),
                    new Point(5, -1)
                }),
                new Tetromino(new Point[]
                {
                    new Point( 0, 0),
                    new Point(-1, 2),
                    new Point(-1, 2),
                    new Point( 0, 0)
                }),
                new Tetromino(new Point[]
                {
                    new Point(-2, -1),
                    new Point( 0,  0),
                    new Point( 0,  0),
                    new Point(-2, -1),
                }),
                new Tetromino(new Point[]
                {
                    new Point(0,  0),
                    new Point(1, -2),
                    new Point(1, -2),
                    new Point(0,  0)
                }),
                new Tetromino(new Point[]
                {
                    new Point(2, 1),
                    new Point(0, 0),
                    new Point(0, 0),
                    new Point(2, 1)
                })
            },
        new Tetromino[]
            { // 4th
                new Tetromino(new Point[]
                {
                    new Point(4, -2),
                    new Point(5, -2),
                    new Point(4, -1),
                    new Point(5, -1)
                }),
                new Tetromino(new Point[]
                {
                    new Point(0, 0),
                    new Point(0, 0),
                    new Point(0, 0),
                    new Point(0, 0),
                })
            },
        new Tetromino[]
            { // 5th
                new Tetromino(new Point[]
                {
                    new Point(4, -2),
                    new Point(3, -1),
                    new Point(4, -1),
                    new Point(5, -1)
                }),
                new Tetromino(new Point[]
                {
                    new Point(0, 0),
                    new Point(0, 0),
                    new Point(0, 0),
                    new Point(1, -1)
                }),
                new Tetromino(new Point[]
                {
                    new Point(0, 0),
                    new Point(1,  1),
                    new Point(0, 0),
                    new Point(0, 0)
                }),
                new Tetromino(new Point[]
                {
                    new Point( 0,  0),
                    new Point(-1, -2),
                    new Point( 0,  0),
                    new Point( 0, -1)
                }),
                new Tetromino(new Point[]
                {
                    new Point(0, 0),
                    new Point(0, 1),
                    new Point(0, 0),
                    new Point(-1, 2)
                })
            },
        new Tetromino[]
            { // 6th
                new Tetromino(new Point[]
                {
                    new Point(3, -2),
                    new Point(4, -2),
                    new Point(4, -1),
                    new Point(5, -1)
                }),
                new Tetromino(new Point[]
                {
                    new Point(-1, -2),
                    new Point(-1, 0),
                    new Point( 0, 0),
                    new Point( 0, 0)
                }),
                new Tetromino(new Point[]
                {
                    new Point(1, 2),
                    new Point(1, 0),
                    new Point(0, 0),
                    new Point(0, 0)
                })
            },
        new Tetromino[]
            { // 7th
                new Tetromino(new Point[]
                {
                    new Point(4, -2),
                    new Point(5, -2),
                    new Point(3, -1),
                    new Point(4, -1)
                }),
                new Tetromino(new Point[]
                {
                    new Point(1, 0),
                    new Point(1, -2),
                    new Point(0, 0),
                    new Point(0, 0)
                }),
                new Tetromino(new Point[]
                {
                    new Point(-1, 0),
                    new Point(-1, 2),
                    new Point( 0, 0),
                    new Point( 0, 0)
                })
            }};

        /// <summary>
        /// Index of the shape in Stages and Colors; -1 only for the templates built by the private
        /// constructor.
        /// </summary>
        public readonly int Number;
        /// <summary>
        /// Index of the last offset entry applied; starting at 1 makes the first Turn use entry 2,
        /// or wrap to 1 for two-entry shapes.
        /// </summary>
        private int stage;

        /// <summary>
        /// One list shared by every piece, assigned by Game1 to its landed cells; it must be set
        /// before IsValidPoint runs.
        /// </summary>
        public static List<Part> FalledParts { private get; set; }
        public Point[] Parts { get; private set; }
        /// <summary>
        /// Never reset once true; Game1 replaces the piece instead.
        /// </summary>
        public bool IsFalled { get; private set; }

        /// <summary>
        /// Builds the templates inside Stages and keeps the given array itself.
        /// </summary>
        private Tetromino(Point[] parts)
        {
            Number = -1;
            Parts = parts;
        }

        public Tetromino(int number)
        {
            Number = number;
            stage = 1;
            IsFalled = false;

            // Copies the spawn layout so that moving this piece never alters the shared template
            // in Stages.
            var gotParts = Stages[Number][0].Parts;
            Parts = new Point[gotParts.Length];
            Array.Copy(gotParts, Parts, gotParts.Length);
        }

        /// <summary>
        /// Rejects a cell already held by a landed part, found through position-only equality, or
        /// one outside columns 0–9 and rows -2 to 19.
        /// </summary>
        public static bool IsValidPoint(Point point)
        {
            var part = new Part(-1, point);
            if(FalledParts.IndexOf(part) != -1)
                return false;
            return point.X >= 0 && point.X < 10 && point.Y >= -2 && point.Y < 20;
        }

        public void Turn()
        {
            // Cycles stage through 1 to Length-1 and skips the spawn layout at 0. Five-entry
            // shapes apply 2, 3, 4, 1, and so on; three-entry shapes alternate 2 and 1; the
            // two-entry square always gets entry 1, whose zero offsets leave it unchanged.
            int prevStage = stage;
            stage++;
            if(stage >= Stages[Number].Length)
                stage = 1;
            Tetromino next = Stages[Number][stage];
            // All cells are checked before any is changed, so a blocked turn restores stage and
            // leaves the piece as it was.
            for(int i = 0; i < Parts.Length; i++)
            {
                if(!IsValidPoint(Parts[i] + next.Parts[i]))
                {
                    stage = prevStage;
                    return;
                }
            }
            for(int i = 0; i < Parts.Length; i++)
                Parts[i] += next.Parts[i];
        }

        public void Move(Directions direction)
        {
            // One-cell step in grid units, with Y growing downward.
            Point plus = new Point();
            switch(direction)
            {
                case Directions.Down:
                    plus = new Point( 0,  1);
                    break;
                case Directions.Left:
                    plus = new Point(-1,  0);
                    break;
                case Directions.Right:
                    plus = new Point( 1,  0);
                    break;
                default:
                    // Reached only for a value outside the enum, such as a cast integer.
                    throw new ArgumentException("Invalid direction", nameof(direction));
            }
            for(int i = 0; i < Parts.Length; i++)
            {
                // One blocked cell cancels the whole step; only a blocked downward step marks the
                // piece as landed, while a blocked sideways step is simply ignored.
                if(!IsValidPoint(Parts[i] + plus))
                {
                    if(direction == Directions.Down)
                        IsFalled = true;
                    return;
                }
            }
            for(int i = 0; i < Parts.Length; i++)
                Parts[i] += plus;
        }
    }
}
