using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel;
using NBusiness.CodeDom;
using NBusiness.CodeDom.Compiler;

namespace NBusiness.ESharp.Compiler
{
	/// <summary>
	/// Turns E# entities into code: a class per entity and a collection class for it.
	/// </summary>
	internal static class ESharpGenerator
	{
		/// <summary>
		/// C# keywords that stand for framework types. Other type names pass through as written,
		/// with System imported.
		/// </summary>
		private static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>
		{
			{ "bool", typeof(bool) }, { "byte", typeof(byte) }, { "sbyte", typeof(sbyte) },
			{ "char", typeof(char) }, { "decimal", typeof(decimal) }, { "double", typeof(double) },
			{ "float", typeof(float) }, { "int", typeof(int) }, { "uint", typeof(uint) },
			{ "long", typeof(long) }, { "ulong", typeof(ulong) }, { "short", typeof(short) },
			{ "ushort", typeof(ushort) }, { "object", typeof(object) }, { "string", typeof(string) }
		};

		/// <summary>
		/// Namespaces are added to the unit in the order their first entity appears, and within a
		/// namespace each entity class is followed by its collection class.
		/// </summary>
		public static CodeCompileUnit Generate( IEnumerable<Entity> entities )
		{
			CodeCompileUnit unit = new CodeCompileUnit();
			Dictionary<string, CodeNamespace> namespaces = new Dictionary<string, CodeNamespace>();
			foreach( Entity entity in entities )
			{
				CodeNamespace ns;
				if( !namespaces.TryGetValue( entity.Namespace, out ns ) )
				{
					ns = new CodeNamespace( entity.Namespace );
					ns.Imports.Add( new CodeNamespaceImport( "System" ) );
					namespaces.Add( entity.Namespace, ns );
					unit.Namespaces.Add( ns );
				}
				ns.Types.Add( GenerateEntity( entity ) );
				ns.Types.Add( GenerateCollection( entity ) );
			}
			return unit;
		}

		private static CodeTypeDeclaration GenerateEntity( Entity entity )
		{
			CodeTypeDeclaration type = NewClass( entity.Name );
			type.BaseTypes.Add( new CodeTypeReference( "NBusiness.Data.EntityBase" ) );

			EntityField key = null;
			foreach( EntityField field in entity.Fields )
			{
				CodeTypeReference fieldType = _types.ContainsKey( field.Type ) ? new CodeTypeReference( _types[field.Type] ) : new CodeTypeReference( field.Type );
				// Only the first id field is kept as the relationship key. Later id fields still
				// get PrimaryKey true in DataObjectField below.
				if( key == null && field.IsId )
					key = field;

				CodeMemberField member = new CodeMemberField( fieldType, "_" + field.Name );
				member.LinePragma = Pragma( field );
				// Only fields declared as 'string' start as String.Empty. Fields of every other
				// type keep the default value of their type.
				if( field.Type == "string" )
					member.InitExpression = new CodeFieldReferenceExpression( new CodeTypeReferenceExpression( typeof(String) ), "Empty" );
				type.Members.Add( member );

				CodeFieldReferenceExpression reference = new CodeFieldReferenceExpression( new CodeThisReferenceExpression(), member.Name );
				CodeMemberProperty property = NewProperty( fieldType, field.Name, field );
				property.CustomAttributes.Add( new CodeAttributeDeclaration( new CodeTypeReference( typeof(BindableAttribute) ),
					new CodeAttributeArgument( new CodePrimitiveExpression( true ) ) ) );
				// The DataObjectField arguments are primary key, identity and nullable, so a
				// required field is marked not nullable.
				property.CustomAttributes.Add( new CodeAttributeDeclaration( new CodeTypeReference( typeof(DataObjectFieldAttribute) ),
					new CodeAttributeArgument( new CodePrimitiveExpression( field.IsId ) ),
					new CodeAttributeArgument( new CodePrimitiveExpression( field.IsAuto ) ),
					new CodeAttributeArgument( new CodePrimitiveExpression( !field.IsRequired ) ) ) );
				property.GetStatements.Add( new CodeMethodReturnStatement( reference ) );
				property.SetStatements.Add( new CodeAssignStatement( reference, new CodePropertySetValueReferenceExpression() ) );
				type.Members.Add( property );
			}

			// Relationship properties come after every field property: the scaffolding finds the
			// cell of a field by the position of its property.
			foreach( EntityRelationship relationship in entity.Relationships )
			{
				// The check runs once per relationship, so an entity with no id field compiles as
				// long as it declares no relationships.
				if( key == null )
					throw new EntityCompilationException( String.Format( "Entity '{0}' has no id field for relationship '{1}'.", entity.Name, relationship.Name ), relationship );

				// The target collection is found by naming convention: target Order gives
				// OrderCollection, the class that GenerateCollection emits for that entity.
				CodeTypeReference collectionType = new CodeTypeReference( relationship.Target + "Collection" );
				CodeMemberProperty property = NewProperty( collectionType, relationship.Name, relationship );
				property.HasSet = false;
				// The getter builds and fetches a new collection on every read and caches nothing.
				// For Customer.Orders with On set to CustomerId it emits items.Fetch("CustomerId",
				// this.Id), then returns items.
				property.GetStatements.Add( new CodeVariableDeclarationStatement( collectionType, "items", new CodeObjectCreateExpression( collectionType ) ) );
				property.GetStatements.Add( new CodeMethodInvokeExpression( new CodeVariableReferenceExpression( "items" ), "Fetch",
					new CodePrimitiveExpression( relationship.On ),
					new CodePropertyReferenceExpression( new CodeThisReferenceExpression(), key.Name ) ) );
				property.GetStatements.Add( new CodeMethodReturnStatement( new CodeVariableReferenceExpression( "items" ) ) );
				type.Members.Add( property );
			}
			return type;
		}

		private static CodeTypeDeclaration GenerateCollection( Entity entity )
		{
			CodeTypeDeclaration type = NewClass( entity.Name + "Collection" );
			// A generic type reference with the entity as its type argument, so the base class is
			// EntityCollection<Entity>.
			type.BaseTypes.Add( new CodeTypeReference( "NBusiness.Data.EntityCollection", new CodeTypeReference( entity.Name ) ) );
			return type;
		}

		private static CodeTypeDeclaration NewClass( string name )
		{
			CodeTypeDeclaration type = new CodeTypeDeclaration( name );
			// Partial classes let code written in the partial language add members to the same
			// generated types.
			type.IsPartial = true;
			type.CustomAttributes.Add( new CodeAttributeDeclaration( new CodeTypeReference( typeof(SerializableAttribute) ) ) );
			return type;
		}

		private static CodeMemberProperty NewProperty( CodeTypeReference type, string name, EntityElement element )
		{
			CodeMemberProperty property = new CodeMemberProperty();
			// Public | Final gives public properties that are not virtual.
			property.Attributes = MemberAttributes.Public | MemberAttributes.Final;
			property.Type = type;
			property.Name = name;
			property.LinePragma = Pragma( element );
			return property;
		}

		private static CodeLinePragma Pragma( EntityElement element )
		{
			return new CodeLinePragma( element.FileName, element.Line );
		}
	}
}
