using System.CodeDom.Compiler;
using System.Diagnostics;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Onnx
{
    /// <summary>
    /// Operator set identifier: a domain and the version of that domain.
    /// </summary>
    public sealed class OperatorSetIdProto : pb::IMessage<OperatorSetIdProto>, pb::IBufferMessage
    {
        private static readonly pb::MessageParser<OperatorSetIdProto> _parser = new pb::MessageParser<OperatorSetIdProto>(() => new OperatorSetIdProto());
        private pb::UnknownFieldSet _unknownFields;
        private int _hasBits0;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static pb::MessageParser<OperatorSetIdProto> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            get { return global::Onnx.OnnxReflection.Descriptor.MessageTypes[18]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public OperatorSetIdProto()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public OperatorSetIdProto(OperatorSetIdProto other) : this()
        {
            _hasBits0 = other._hasBits0;
            domain_ = other.domain_;
            version_ = other.version_;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public OperatorSetIdProto Clone()
        {
            return new OperatorSetIdProto(this);
        }

        /// <summary>Field number for the "domain" field.</summary>
        public const int DomainFieldNumber = 1;
        private static readonly string DomainDefaultValue = "";

        private string domain_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string Domain
        {
            get { return domain_ ?? DomainDefaultValue; }
            set
            {
                domain_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasDomain
        {
            get { return domain_ != null; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearDomain()
        {
            domain_ = null;
        }

        /// <summary>Field number for the "version" field.</summary>
        public const int VersionFieldNumber = 2;
        private static readonly long VersionDefaultValue = 0L;

        private long version_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long Version
        {
            get
            {
                if ((_hasBits0 & 1) != 0)
                {
                    return version_;
                }
                return VersionDefaultValue;
            }
            set
            {
                _hasBits0 |= 1;
                version_ = value;
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasVersion
        {
            get { return (_hasBits0 & 1) != 0; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearVersion()
        {
            _hasBits0 &= ~1;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as OperatorSetIdProto);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(OperatorSetIdProto other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (Domain != other.Domain) return false;
            if (Version != other.Version) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (HasDomain) hash ^= Domain.GetHashCode();
            if (HasVersion) hash ^= Version.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            if (HasDomain)
            {
                output.WriteRawTag(10);
                output.WriteString(Domain);
            }
            if (HasVersion)
            {
                output.WriteRawTag(16);
                output.WriteInt64(Version);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (HasDomain)
            {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Domain);
            }
            if (HasVersion)
            {
                size += 1 + pb::CodedOutputStream.ComputeInt64Size(Version);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(OperatorSetIdProto other)
        {
            if (other == null)
            {
                return;
            }
            if (other.HasDomain)
            {
                Domain = other.Domain;
            }
            if (other.HasVersion)
            {
                Version = other.Version;
            }
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag)
                {
                    default:
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        {
                            Domain = input.ReadString();
                            break;
                        }
                    case 16:
                        {
                            Version = input.ReadInt64();
                            break;
                        }
                }
            }
        }
    }

    /// <summary>
    /// A reusable function definition: inputs, outputs, attributes and the nodes of its body.
    /// </summary>
    public sealed class FunctionProto : pb::IMessage<FunctionProto>, pb::IBufferMessage
    {
        private static readonly pb::MessageParser<FunctionProto> _parser = new pb::MessageParser<FunctionProto>(() => new FunctionProto());
        private pb::UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static pb::MessageParser<FunctionProto> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            get { return global::Onnx.OnnxReflection.Descriptor.MessageTypes[19]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public FunctionProto()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public FunctionProto(FunctionProto other) : this()
        {
            name_ = other.name_;
            input_ = other.input_.Clone();
            output_ = other.output_.Clone();
            attribute_ = other.attribute_.Clone();
            attributeProto_ = other.attributeProto_.Clone();
            node_ = other.node_.Clone();
            docString_ = other.docString_;
            opsetImport_ = other.opsetImport_.Clone();
            domain_ = other.domain_;
            overload_ = other.overload_;
            valueInfo_ = other.valueInfo_.Clone();
            metadataProps_ = other.metadataProps_.Clone();
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public FunctionProto Clone()
        {
            return new FunctionProto(this);
        }

        /// <summary>Field number for the "name" field.</summary>
        public const int NameFieldNumber = 1;
        private static readonly string NameDefaultValue = "";

        private string name_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string Name
        {
            get { return name_ ?? NameDefaultValue; }
            set
            {
                name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasName
        {
            get { return name_ != null; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearName()
        {
            name_ = null;
        }

        /// <summary>Field number for the "input" field.</summary>
        public const int InputFieldNumber = 4;
        private static readonly pb::FieldCodec<string> _repeated_input_codec
            = pb::FieldCodec.ForString(34);
        private readonly pbc::RepeatedField<string> input_ = new pbc::RepeatedField<string>();

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public pbc::RepeatedField<string> Input
        {
            get { return input_; }
        }

        /// <summary>Field number for the "output" field.</summary>
        public const int OutputFieldNumber = 5;
        private static readonly pb::FieldCodec<string> _repeated_output_codec
            = pb::FieldCodec.ForString(42);
        private readonly pbc::RepeatedField<string> output_ = new pbc::RepeatedField<string>();

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public pbc::RepeatedField<string> Output
        {
            get { return output_; }
        }

        /// <summary>Field number for the "attribute" field.</summary>
        public const int AttributeFieldNumber = 6;
        private static readonly pb::FieldCodec<string> _repeated_attribute_codec
            = pb::FieldCodec.ForString(50);
        private readonly pbc::RepeatedField<string> attribute_ = new pbc::RepeatedField<string>();

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public pbc::RepeatedField<string> Attribute
        {
            get { return attribute_; }
        }

        /// <summary>Field number for the "attribute_proto" field.</summary>
        public const int AttributeProtoFieldNumber = 11;
        private static readonly pb::FieldCodec<global::Onnx.AttributeProto> _repeated_attributeProto_codec
            = pb::FieldCodec.ForMessage(90, global::Onnx.AttributeProto.Parser);
        private readonly pbc::RepeatedField<global::Onnx.AttributeProto> attributeProto_ = new pbc::RepeatedField<global::Onnx.AttributeProto>();

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public pbc::RepeatedField<global::Onnx.AttributeProto> AttributeProto
        {
            get { return attributeProto_; }
        }

        /// <summary>Field number for the "node" field.</summary>
        public const int NodeFieldNumber = 7;
        private static readonly pb::FieldCodec<global::Onnx.NodeProto> _repeated_node_codec
            = pb::FieldCodec.ForMessage(58, global::Onnx.NodeProto.Parser);
        private readonly pbc::RepeatedField<global::Onnx.NodeProto> node_ = new pbc::RepeatedField<global::Onnx.NodeProto>();

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public pbc::RepeatedField<global::Onnx.NodeProto> Node
        {
            get { return node_; }
        }

        /// <summary>Field number for the "doc_string" field.</summary>
        public const int DocStringFieldNumber = 8;
        private static readonly string DocStringDefaultValue = "";

        private string docString_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string DocString
        {
            get { return docString_ ?? DocStringDefaultValue; }
            set
            {
                docString_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasDocString
        {
            get { return docString_ != null; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearDocString()
        {
            docString_ = null;
        }

        /// <summary>Field number for the "opset_import" field.</summary>
        public const int OpsetImportFieldNumber = 9;
        private static readonly pb::FieldCodec<global::Onnx.OperatorSetIdProto> _repeated_opsetImport_codec
            = pb::FieldCodec.ForMessage(74, global::Onnx.OperatorSetIdProto.Parser);
        private readonly pbc::RepeatedField<global::Onnx.OperatorSetIdProto> opsetImport_ = new pbc::RepeatedField<global::Onnx.OperatorSetIdProto>();

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public pbc::RepeatedField<global::Onnx.OperatorSetIdProto> OpsetImport
        {
            get { return opsetImport_; }
        }

        /// <summary>Field number for the "domain" field.</summary>
        public const int DomainFieldNumber = 10;
        private static readonly string DomainDefaultValue = "";

        private string domain_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string Domain
        {
            get { return domain_ ?? DomainDefaultValue; }
            set
            {
                domain_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasDomain
        {
            get { return domain_ != null; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearDomain()
        {
            domain_ = null;
        }

        /// <summary>Field number for the "overload" field.</summary>
        public const int OverloadFieldNumber = 13;
        private static readonly string OverloadDefaultValue = "";

        private string overload_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string Overload
        {
            get { return overload_ ?? OverloadDefaultValue; }
            set
            {
                overload_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasOverload
        {
            get { return overload_ != null; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearOverload()
        {
            overload_ = null;
        }

        /// <summary>Field number for the "value_info" field.</summary>
        public const int ValueInfoFieldNumber = 12;
        private static readonly pb::FieldCodec<global::Onnx.ValueInfoProto> _repeated_valueInfo_codec
            = pb::FieldCodec.ForMessage(98, global::Onnx.ValueInfoProto.Parser);
        private readonly pbc::RepeatedField<global::Onnx.ValueInfoProto> valueInfo_ = new pbc::RepeatedField<global::Onnx.ValueInfoProto>();

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public pbc::RepeatedField<global::Onnx.ValueInfoProto> ValueInfo
        {
            get { return valueInfo_; }
        }

        /// <summary>Field number for the "metadata_props" field.</summary>
        public const int MetadataPropsFieldNumber = 14;
        private static readonly pb::FieldCodec<global::Onnx.StringStringEntryProto> _repeated_metadataProps_codec
            = pb::FieldCodec.ForMessage(114, global::Onnx.StringStringEntryProto.Parser);
        private readonly pbc::RepeatedField<global::Onnx.StringStringEntryProto> metadataProps_ = new pbc::RepeatedField<global::Onnx.StringStringEntryProto>();

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public pbc::RepeatedField<global::Onnx.StringStringEntryProto> MetadataProps
        {
            get { return metadataProps_; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as FunctionProto);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(FunctionProto other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (Name != other.Name) return false;
            if (!input_.Equals(other.input_)) return false;
            if (!output_.Equals(other.output_)) return false;
            if (!attribute_.Equals(other.attribute_)) return false;
            if (!attributeProto_.Equals(other.attributeProto_)) return false;
            if (!node_.Equals(other.node_)) return false;
            if (DocString != other.DocString) return false;
            if (!opsetImport_.Equals(other.opsetImport_)) return false;
            if (Domain != other.Domain) return false;
            if (Overload != other.Overload) return false;
            if (!valueInfo_.Equals(other.valueInfo_)) return false;
            if (!metadataProps_.Equals(other.metadataProps_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (HasName) hash ^= Name.GetHashCode();
            hash ^= input_.GetHashCode();
            hash ^= output_.GetHashCode();
            hash ^= attribute_.GetHashCode();
            hash ^= attributeProto_.GetHashCode();
            hash ^= node_.GetHashCode();
            if (HasDocString) hash ^= DocString.GetHashCode();
            hash ^= opsetImport_.GetHashCode();
            if (HasDomain) hash ^= Domain.GetHashCode();
            if (HasOverload) hash ^= Overload.GetHashCode();
            hash ^= valueInfo_.GetHashCode();
            hash ^= metadataProps_.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            if (HasName)
            {
                output.WriteRawTag(10);
                output.WriteString(Name);
            }
            input_.WriteTo(ref output, _repeated_input_codec);
            output_.WriteTo(ref output, _repeated_output_codec);
            attribute_.WriteTo(ref output, _repeated_attribute_codec);
            node_.WriteTo(ref output, _repeated_node_codec);
            if (HasDocString)
            {
                output.WriteRawTag(66);
                output.WriteString(DocString);
            }
            opsetImport_.WriteTo(ref output, _repeated_opsetImport_codec);
            if (HasDomain)
            {
                output.WriteRawTag(82);
                output.WriteString(Domain);
            }
            attributeProto_.WriteTo(ref output, _repeated_attributeProto_codec);
            valueInfo_.WriteTo(ref output, _repeated_valueInfo_codec);
            if (HasOverload)
            {
                output.WriteRawTag(106);
                output.WriteString(Overload);
            }
            metadataProps_.WriteTo(ref output, _repeated_metadataProps_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (HasName)
            {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
            }
            size += input_.CalculateSize(_repeated_input_codec);
            size += output_.CalculateSize(_repeated_output_codec);
            size += attribute_.CalculateSize(_repeated_attribute_codec);
            size += attributeProto_.CalculateSize(_repeated_attributeProto_codec);
            size += node_.CalculateSize(_repeated_node_codec);
            if (HasDocString)
            {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(DocString);
            }
            size += opsetImport_.CalculateSize(_repeated_opsetImport_codec);
            if (HasDomain)
            {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Domain);
            }
            if (HasOverload)
            {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Overload);
            }
            size += valueInfo_.CalculateSize(_repeated_valueInfo_codec);
            size += metadataProps_.CalculateSize(_repeated_metadataProps_codec);
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(FunctionProto other)
        {
            if (other == null)
            {
                return;
            }
            if (other.HasName)
            {
                Name = other.Name;
            }
            input_.Add(other.input_);
            output_.Add(other.output_);
            attribute_.Add(other.attribute_);
            attributeProto_.Add(other.attributeProto_);
            node_.Add(other.node_);
            if (other.HasDocString)
            {
                DocString = other.DocString;
            }
            opsetImport_.Add(other.opsetImport_);
            if (other.HasDomain)
            {
                Domain = other.Domain;
            }
            if (other.HasOverload)
            {
                Overload = other.Overload;
            }
            valueInfo_.Add(other.valueInfo_);
            metadataProps_.Add(other.metadataProps_);
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag)
                {
                    default:
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        {
                            Name = input.ReadString();
                            break;
                        }
                    case 34:
                        {
                            input_.AddEntriesFrom(ref input, _repeated_input_codec);
                            break;
                        }
                    case 42:
                        {
                            output_.AddEntriesFrom(ref input, _repeated_output_codec);
                            break;
                        }
                    case 50:
                        {
                            attribute_.AddEntriesFrom(ref input, _repeated_attribute_codec);
                            break;
                        }
                    case 58:
                        {
                            node_.AddEntriesFrom(ref input, _repeated_node_codec);
                            break;
                        }
                    case 66:
                        {
                            DocString = input.ReadString();
                            break;
                        }
                    case 74:
                        {
                            opsetImport_.AddEntriesFrom(ref input, _repeated_opsetImport_codec);
                            break;
                        }
                    case 82:
                        {
                            Domain = input.ReadString();
                            break;
                        }
                    case 90:
                        {
                            attributeProto_.AddEntriesFrom(ref input, _repeated_attributeProto_codec);
                            break;
                        }
                    case 98:
                        {
                            valueInfo_.AddEntriesFrom(ref input, _repeated_valueInfo_codec);
                            break;
                        }
                    case 106:
                        {
                            Overload = input.ReadString();
                            break;
                        }
                    case 114:
                        {
                            metadataProps_.AddEntriesFrom(ref input, _repeated_metadataProps_codec);
                            break;
                        }
                }
            }
        }
    }
}
