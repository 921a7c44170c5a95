/*
 * Piece rules are checked against a settled field the test owns, by pointing the static
 * Tetromino.FalledParts at a list each test fills. xUnit builds a new PieceTests instance for
 * every test, so each test starts with an empty field. The tests cover moving against walls, the
 * floor and settled parts; turning through all stages; the bounds accepted by IsValidPoint; and
 * Part equality by position.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace MegaTetris.Tests
{
    public class PieceTests
    {
        readonly List<Part> settled = new List<Part>();

        public PieceTests() => Tetromino.FalledParts = settled;

        /// <summary>
        /// Moves the piece down the given number of rows and returns a copy of its cells, so later
        /// moves can't change the snapshot.
        /// </summary>
        static Point[] Lowered(Tetromino piece, int rows)
        {
            for(int i = 0; i < rows; i++)
                piece.Move(Directions.Down);
            return (Point[])piece.Parts.Clone();
        }

        [Fact]
        public void MovesStopAtTheWallsAndOnlyTheFloorLandsThePiece()
        {
            var piece = new Tetromino(0); // I piece, cells (3..6, -1)
            for(int i = 0; i < 5; i++)
                piece.Move(Directions.Left);
            Assert.Equal(new[] { new Point(0, -1), new Point(1, -1), new Point(2, -1), new Point(3, -1) }, piece.Parts);
            for(int i = 0; i < 10; i++)
                piece.Move(Directions.Right);
            Assert.Equal(new[] { new Point(6, -1), new Point(7, -1), new Point(8, -1), new Point(9, -1) }, piece.Parts);
            Assert.False(piece.IsFalled);

            var bottom = Lowered(piece, 20);
            // Twenty Down calls from row −1 end at row 19 and stop there; landing is flagged only
            // by the next Down that is refused.
            Assert.All(bottom, cell => Assert.Equal(19, cell.Y));
            Assert.False(piece.IsFalled);
            piece.Move(Directions.Down);
            Assert.Equal(bottom, piece.Parts);
            Assert.True(piece.IsFalled);
        }

        [Fact]
        public void SettledPartsBlockSidewaysMovesAndLandAFallingPiece()
        {
            // Cells (2, −1) and (7, −1) sit just beside the spawn row (3..6, −1), and (5, 0) sits
            // just below it, so moves left, right and down are all refused.
            settled.AddRange(new[] { new Part(1, new Point(2, -1)), new Part(1, new Point(7, -1)), new Part(1, new Point(5, 0)) });
            var piece = new Tetromino(0);
            var spawn = (Point[])piece.Parts.Clone();

            piece.Move(Directions.Left);
            piece.Move(Directions.Right);
            Assert.Equal(spawn, piece.Parts);
            Assert.False(piece.IsFalled);

            piece.Move(Directions.Down);
            Assert.Equal(spawn, piece.Parts);
            Assert.True(piece.IsFalled);
        }

        [Fact]
        public void TurnWalksEveryStageAndComesBackToTheSpawnShape()
        {
            for(int number = 0; number < Tetromino.Stages.Length; number++)
            {
                var piece = new Tetromino(number);
                var start = Lowered(piece, 6);
                // With L entries in Stages[number], the piece is turned L−1 times: every turn
                // before the last must give four distinct cells in a new shape, and the last must
                // restore the start exactly.
                for(int turn = 1; turn < Tetromino.Stages[number].Length - 1; turn++)
                {
                    piece.Turn();
                    Assert.Equal(4, piece.Parts.Distinct().Count());
                    // Ordering by X*100+Y compares the cells as sets, so a turn that only reorders
                    // the same cells still counts as unchanged.
                    Assert.NotEqual(start.OrderBy(p => p.X * 100 + p.Y), piece.Parts.OrderBy(p => p.X * 100 + p.Y));
                }
                piece.Turn();
                Assert.Equal(start, piece.Parts);
            }
        }

        [Fact]
        public void BlockedTurnKeepsTheCellsAndTheStage()
        {
            var piece = new Tetromino(0);
            var flat = Lowered(piece, 6); // cells (3..6, 5)
            // The first turn would make the piece upright over (3, 5..8), so this part at (3, 7)
            // blocks it.
            settled.Add(new Part(1, new Point(3, 7)));

            piece.Turn();
            Assert.Equal(flat, piece.Parts);

            settled.Clear();
            piece.Turn(); // still the first turn: upright in column 3
            Assert.Equal(new[] { new Point(3, 5), new Point(3, 6), new Point(3, 7), new Point(3, 8) }, piece.Parts);
        }

        [Theory]
        [InlineData(0, -2, true)]
        [InlineData(9, 19, true)]
        [InlineData(-1, 0, false)]
        [InlineData(10, 0, false)]
        [InlineData(0, -3, false)]
        [InlineData(0, 20, false)]
        [InlineData(4, 4, false)]
        public void IsValidPointAcceptsFreeCellsOfTheFieldAndSpawnArea(int x, int y, bool valid)
        {
            settled.Add(new Part(2, new Point(4, 4)));
            // Valid cells are columns 0–9 and rows −2–19 that no settled part holds, as the data
            // rows show.
            Assert.Equal(valid, Tetromino.IsValidPoint(new Point(x, y)));
        }

        [Fact]
        public void PartsAreEqualAndHashedByPositionAlone()
        {
            var part = new Part(1, new Point(2, 3));
            var samePlace = new Part(5, new Point(2, 3));
            var other = new Part(1, new Point(3, 2));
            Assert.True(part == samePlace);
            Assert.Equal(part.GetHashCode(), samePlace.GetHashCode());
            Assert.True(part != other);
            Assert.False(part.Equals(new Point(2, 3)));

            var field = new List<Part> { other, samePlace };
            // List.Remove finds the part by Equals, so it removes samePlace, which has another
            // number but the same position.
            field.Remove(part);
            Assert.Equal(new[] { other }, field);
        }
    }
}
