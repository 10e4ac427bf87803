/*
 * Holds a drawn line's points as JSON-serializable data, while its WPF path figure is excluded
 * from JSON.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;

namespace Drawing
{
    public class DrawLineClass
    {
        public List<Point> pointList = new List<Point>();

        [JsonIgnore]
        public PathFigure myPathFigure;

        public List<int> disContinuePointList;
    }
}
