/*
 * Root of products.json; default deserialization needs exact "Products" naming.
 */
using System.Collections.Generic;

namespace ImmersiveDemoBuilder.Components.Services;

public class ProductsJsonRoot
{
    public List<JsonProductInfo> Products { get; set; }
}
