using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System;
using UnityEngine;
using System.Text;
using LightBuzz.Jpeg;
using System.Linq;

/// <summary>
/// Classe pour utiliser le framework OSH5 VCA (Vertex Colored Assets)
/// </summary>
public static partial class MeshCodec
{
}
