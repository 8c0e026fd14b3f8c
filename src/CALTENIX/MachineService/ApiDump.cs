/*
 * Reads an assembly's metadata with PEReader and MetadataReader, without loading it for execution,
 * and writes a plain-text outline of its public types to standard output. Run first prints a
 * header: name, version, machine, references and target framework. It then walks each type
 * definition. Enums list their static fields with constant values, and other types list
 * properties, events and public methods. SigNames decodes property and method signatures into
 * short type names, using FullName for types defined in the same assembly. The result is 0 on
 * success, 2 for a missing file and 3 for a file without .NET metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;

namespace CALTENIX.MachineService;

/// <summary>Prints the public type/member surface of an assembly - used to work out the
/// CENTROID CNC12 .NET API (Machine/Jog/Input/Output) from CentroidAPI.dll without redistributing it.
/// Usage: ValtaRen --dump-api "C:\cnc12\CentroidAPI.dll"</summary>
public static class ApiDump
{
    public static int Run(string dllPath)
    {
        if (!File.Exists(dllPath)) { Console.Error.WriteLine("Not found: " + dllPath); return 2; }
        using var fs = File.OpenRead(dllPath);
        using var pe = new PEReader(fs);
        // A file that is not a PE image at all has no metadata either.
        bool hasMetadata; try { hasMetadata = pe.HasMetadata; } catch (BadImageFormatException) { hasMetadata = false; }
        if (!hasMetadata) { Console.Error.WriteLine("Not a .NET assembly (no metadata)."); return 3; }
        var md = pe.GetMetadataReader();
        // All output is collected here and written in one call at the end, so an exception outside
        // the guarded signature decodes leaves nothing printed.
        var sb = new StringBuilder();

        var asmDef = md.GetAssemblyDefinition();
        sb.AppendLine($"# Assembly: {md.GetString(asmDef.Name)} {asmDef.Version}");
        sb.AppendLine($"# Machine: {pe.PEHeaders.CoffHeader.Machine}  Corflags: {pe.PEHeaders.CorHeader?.Flags}");
        foreach (var ar in md.AssemblyReferences)
        {
            var a = md.GetAssemblyReference(ar);
            sb.AppendLine($"# ref {md.GetString(a.Name)} {a.Version}");
        }
        foreach (var ca in asmDef.GetCustomAttributes())
        {
            var attr = md.GetCustomAttribute(ca);
            if (AttrName(md, attr) == "TargetFrameworkAttribute")
            {
                var br = md.GetBlobReader(attr.Value);
                // A custom attribute blob starts with a two-byte prolog, which is skipped to reach
                // the first fixed argument, the framework name string.
                br.ReadUInt16();
                sb.AppendLine($"# target: {br.ReadSerializedString()}");
            }
        }
        sb.AppendLine();

        var provider = new SigNames(md);
        foreach (var th in md.TypeDefinitions)
        {
            var td = md.GetTypeDefinition(th);
            // The masked value is exactly one visibility level; only public top-level types and
            // nested public types pass.
            var vis = td.Attributes & TypeAttributes.VisibilityMask;
            if (vis != TypeAttributes.Public && vis != TypeAttributes.NestedPublic) continue;
            var name = FullName(md, td);
            var baseName = BaseName(md, td);
            // A type is an enum only when its base reads exactly System.Enum, and an interface
            // when the interface semantics bit is set; structs and delegates fall through to
            // class.
            string kind = baseName == "System.Enum" ? "enum"
                : (td.Attributes & TypeAttributes.ClassSemanticsMask) != 0 ? "interface" : "class";
            sb.AppendLine($"{kind} {name}");
            if (baseName == "System.Enum")
            {
                foreach (var fh in td.GetFields())
                {
                    var f = md.GetFieldDefinition(fh);
                    // An enum's instance field is its value__ storage field, so only the static
                    // fields are the named members.
                    if ((f.Attributes & FieldAttributes.Static) == 0) continue;
                    var cv = f.GetDefaultValue();
                    // A field without a constant prints its name alone; ReadConst handles integer
                    // types only and gives ? for any other type code.
                    string val = cv.IsNil ? "" : " = " + ReadConst(md, md.GetConstant(cv));
                    sb.AppendLine($"    {md.GetString(f.Name)}{val}");
                }
                sb.AppendLine();
                continue;
            }
            var props = td.GetProperties();
            var events = td.GetEvents();
            var methods = td.GetMethods();
            foreach (var ph in props)
            {
                var p = md.GetPropertyDefinition(ph);
                string sig;
                // Decoding is guarded per member, so one undecodable signature prints ? instead of
                // aborting the dump; only the property's type is taken from the decoded signature.
                try { sig = p.DecodeSignature(provider, null).ReturnType; } catch { sig = "?"; }
                sb.AppendLine($"    prop {sig} {md.GetString(p.Name)}");
            }
            foreach (var eh in events)
            {
                var e = md.GetEventDefinition(eh);
                sb.AppendLine($"    event {md.GetString(e.Name)}");
            }
            foreach (var mh in methods)
            {
                var m = md.GetMethodDefinition(mh);
                // Member access is checked apart from the type's visibility, so only public
                // methods appear, including public constructors, whose metadata name is .ctor.
                if ((m.Attributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public) continue;
                string mname = md.GetString(m.Name);
                // Accessor methods are skipped by name prefix because their properties and events
                // were already listed above.
                if (mname.StartsWith("get_") || mname.StartsWith("set_") || mname.StartsWith("add_") || mname.StartsWith("remove_")) continue;
                string ret = "?";
                List<string> ptypes = new();
                try { var ms = m.DecodeSignature(provider, null); ret = ms.ReturnType; ptypes = ms.ParameterTypes.ToList(); } catch { }
                var pnames = new List<string>();
                foreach (var ph in m.GetParameters())
                {
                    var par = md.GetParameter(ph);
                    // Sequence number 0 is a row for the return value, so skipping it keeps the
                    // names aligned with the signature's parameter types.
                    if (par.SequenceNumber == 0) continue; // return
                    string prefix = (par.Attributes & ParameterAttributes.Out) != 0 ? "out " : "";
                    pnames.Add(prefix + md.GetString(par.Name));
                }
                // Types and names are paired by position. When fewer named rows exist, the index
                // fills in the name, so an unnamed third parameter prints as int p2. If decoding
                // failed, ptypes is empty and the list prints as ().
                string args = string.Join(", ", ptypes.Select((ty, i) => ty + " " + (i < pnames.Count ? pnames[i] : "p" + i)));
                string stat = (m.Attributes & MethodAttributes.Static) != 0 ? "static " : "";
                sb.AppendLine($"    {stat}{ret} {mname}({args})");
            }
            sb.AppendLine();
        }
        Console.Out.Write(sb.ToString());
        return 0;
    }

    /// <summary>
    /// A nested type's name is built by recursing through its declaring type and joining with dots,
    /// so an inner type prints as Ns.Outer.Inner; the nested row's own namespace is not read.
    /// </summary>
    private static string FullName(MetadataReader md, TypeDefinition t)
    {
        string n = md.GetString(t.Name);
        if (t.IsNested) return FullName(md, md.GetTypeDefinition(t.GetDeclaringType())) + "." + n;
        var ns = md.GetString(t.Namespace);
        return string.IsNullOrEmpty(ns) ? n : ns + "." + n;
    }

    /// <summary>
    /// Only a base referenced from another assembly is named. A base defined in this assembly, or a
    /// generic instantiation, yields an empty string, so such a type is never treated as an enum.
    /// </summary>
    private static string BaseName(MetadataReader md, TypeDefinition t)
    {
        var h = t.BaseType;
        if (h.IsNil) return "";
        if (h.Kind != HandleKind.TypeReference) return ""; // e.g. TypeSpecification = generic base
        var r = md.GetTypeReference((TypeReferenceHandle)h);
        return md.GetString(r.Namespace) + "." + md.GetString(r.Name);
    }

    /// <summary>
    /// Only attributes whose constructor is a member reference on a type reference are named, which
    /// covers attributes from other assemblies such as TargetFrameworkAttribute; all others give an
    /// empty string.
    /// </summary>
    private static string AttrName(MetadataReader md, CustomAttribute a)
    {
        if (a.Constructor.Kind == HandleKind.MemberReference)
        {
            var mr = md.GetMemberReference((MemberReferenceHandle)a.Constructor);
            if (mr.Parent.Kind == HandleKind.TypeReference)
                return md.GetString(md.GetTypeReference((TypeReferenceHandle)mr.Parent).Name);
        }
        return "";
    }

    /// <summary>
    /// The blob is read according to the constant's type code: an Int32 constant, for example, is
    /// read as four little-endian bytes and printed in decimal.
    /// </summary>
    private static string ReadConst(MetadataReader md, Constant c)
    {
        var br = md.GetBlobReader(c.Value);
        return c.TypeCode switch
        {
            ConstantTypeCode.Int32 => br.ReadInt32().ToString(),
            ConstantTypeCode.UInt32 => br.ReadUInt32().ToString(),
            ConstantTypeCode.Int16 => br.ReadInt16().ToString(),
            ConstantTypeCode.UInt16 => br.ReadUInt16().ToString(),
            ConstantTypeCode.Byte => br.ReadByte().ToString(),
            ConstantTypeCode.SByte => br.ReadSByte().ToString(),
            ConstantTypeCode.Int64 => br.ReadInt64().ToString(),
            ConstantTypeCode.UInt64 => br.ReadUInt64().ToString(),
            _ => "?",
        };
    }

    /// <summary>
    /// Signature provider whose results are display strings; the generic context is never used, so
    /// type parameters print by index as T0 or M0 instead of by name.
    /// </summary>
    private sealed class SigNames : ISignatureTypeProvider<string, object>
    {
        private readonly MetadataReader _md;
        public SigNames(MetadataReader md) { _md = md; }
        /// <summary>
        /// Primitives not listed here print as their enum member name, such as UInt64 or IntPtr.
        /// </summary>
        public string GetPrimitiveType(PrimitiveTypeCode c) => c switch
        {
            PrimitiveTypeCode.Boolean => "bool",
            PrimitiveTypeCode.Int32 => "int",
            PrimitiveTypeCode.Double => "double",
            PrimitiveTypeCode.String => "string",
            PrimitiveTypeCode.Void => "void",
            PrimitiveTypeCode.Single => "float",
            PrimitiveTypeCode.Int64 => "long",
            PrimitiveTypeCode.UInt32 => "uint",
            PrimitiveTypeCode.Byte => "byte",
            PrimitiveTypeCode.Object => "object",
            PrimitiveTypeCode.Char => "char",
            PrimitiveTypeCode.Int16 => "short",
            _ => c.ToString()
        };
        public string GetTypeFromDefinition(MetadataReader r, TypeDefinitionHandle h, byte k) => FullName(r, r.GetTypeDefinition(h));
        /// <summary>
        /// Referenced types print by simple name without a namespace, while types defined in this
        /// assembly get full names from FullName.
        /// </summary>
        public string GetTypeFromReference(MetadataReader r, TypeReferenceHandle h, byte k)
        {
            var t = r.GetTypeReference(h);
            return r.GetString(t.Name);
        }
        /// <summary>
        /// Type specifications are not decoded further and always print as spec.
        /// </summary>
        public string GetTypeFromSpecification(MetadataReader r, object c, TypeSpecificationHandle h, byte k) => "spec";
        public string GetSZArrayType(string e) => e + "[]";
        /// <summary>
        /// Rank minus one commas are inserted, so a rank 2 array of int prints as int[,].
        /// </summary>
        public string GetArrayType(string e, ArrayShape s) => e + "[" + new string(',', s.Rank - 1) + "]";
        public string GetByReferenceType(string e) => "ref " + e;
        public string GetPointerType(string e) => e + "*";
        public string GetGenericInstantiation(string g, System.Collections.Immutable.ImmutableArray<string> a)
            => g.Split('`', StringSplitOptions.None)[0] + "<" + string.Join(", ", a) + ">";
        public string GetGenericTypeParameter(object c, int i) => "T" + i;
        public string GetGenericMethodParameter(object c, int i) => "M" + i;
        public string GetFunctionPointerType(MethodSignature<string> s) => "fnptr";
        /// <summary>
        /// Custom modifiers are dropped, and only the unmodified type is shown.
        /// </summary>
        public string GetModifiedType(string m, string u, bool req) => u;
        public string GetPinnedType(string e) => e;
    }
}
