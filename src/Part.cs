/*
 * A landed cell: the piece number picks its colour, while equality and hashing use only the
 * position, so list searches find a cell by where it sits.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace MegaTetris
{
    public struct Part
    {
        public int Number { get; private set; }
        public Point Position { get; set; }

        public Part(int number, Point position)
        {
            Number   = number;
            Position = position;
        }

        /// <summary>
        /// Ignores Number, which lets IsValidPoint search with the placeholder number -1.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(!(obj is Part))
            { // if obj is null or not Part type, returns false
                return false;
            }

            Part other = (Part) obj;
            return this.Position.Equals(other.Position); // if positions are equal, returns true
        }

        public override int GetHashCode() => -425505606 + EqualityComparer<Point>.Default.GetHashCode(Position);

        public static bool operator ==(Part part1, Part part2) => part1.Equals(part2);

        public static bool operator !=(Part part1, Part part2) => !(part1 == part2);
    }
}
