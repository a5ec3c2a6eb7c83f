/*
 * Holds one named template part (its size, page, shapes and height), all set by the constructor
 * and still settable afterwards.
 */
using System.Collections.Generic;

namespace KitFlow
{
    public class MergeTemplatePart
    {
        public string Size { get; set; }
        public string PartName { get; set; }
        public object Page { get; set; }
        public List<object> Shapes { get; set; }
        public double Height { get; set; }

        public MergeTemplatePart(string size, string partName, object page,
            List<object> shapes, double height)
        {
            Size = size;
            PartName = partName;
            Page = page;
            // The caller's list is stored by reference, so later changes to it show here.
            Shapes = shapes;
            Height = height;
        }
    }
}
