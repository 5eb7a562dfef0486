using System;
using System.Collections.Generic;
using System.Text;
using NBusiness.CodeDom;
using NBusiness.CodeDom.Compiler;

namespace NBusiness.ESharp.Compiler
{
	/// <summary>
	/// Reads the entities of an E# source file.
	/// </summary>
	internal class ESharpParser
	{
		private string _fileName;
		private string _text;
		private int _position;
		private int _line = 1;
		private int _column = 1;

		private string _token;
		private int _tokenLine;
		private int _tokenColumn;
		private int _endLine = 1;
		private int _endColumn = 1;

		private ESharpParser( string fileName, string text )
		{
			this._fileName = fileName;
			this._text = text;
			Next();
		}

		/// <summary>
		/// Parses E# source text. A syntax error throws an <see cref="EntityCompilationException"/>
		/// whose element holds the place of the error.
		/// </summary>
		public static List<Entity> Parse( string fileName, string text )
		{
			ESharpParser parser = new ESharpParser( fileName, text );
			List<Entity> entities = new List<Entity>();
			while( parser._token != null )
			{
				parser.Expect( "namespace" );
				string ns = parser.Name( "namespace name" );
				parser.Expect( "{" );
				while( parser._token == "entity" )
					entities.Add( parser.ParseEntity( ns ) );
				parser.Expect( "}" );
			}
			return entities;
		}

		private Entity ParseEntity( string ns )
		{
			int line = _tokenLine, column = _tokenColumn;
			Next();
			Entity entity = new Entity( _fileName, line, column, ns, Name( "entity name" ) );
			Expect( "{" );
			while( _token == "field" || _token == "relationship" )
			{
				line = _tokenLine;
				column = _tokenColumn;
				if( _token == "field" )
				{
					Next();
					bool isId = false, isAuto = false, isRequired = false;
					while( _token == "id" || _token == "auto" || _token == "required" )
					{
						isId |= _token == "id";
						isAuto |= _token == "auto";
						isRequired |= _token == "required";
						Next();
					}
					string type = Name( "field type" );
					entity.Fields.Add( new EntityField( _fileName, line, column, type, Name( "field name" ), isId, isAuto, isRequired ) );
				}
				else
				{
					Next();
					string target = Name( "entity name" );
					string name = Name( "relationship name" );
					Expect( "on" );
					entity.Relationships.Add( new EntityRelationship( _fileName, line, column, target, name, Name( "field name" ) ) );
				}
				Expect( ";" );
			}
			Expect( "}" );
			return entity;
		}

		/// <summary>
		/// Takes a name, or throws naming what was expected at the current token.
		/// </summary>
		private string Name( string what )
		{
			string name = _token;
			if( name == null || !( Char.IsLetter( name[0] ) || name[0] == '_' ) )
				throw Error( String.Format( "Expected {0} but found '{1}'.", what, name ?? "end of file" ), _tokenLine, _tokenColumn );
			Next();
			return name;
		}

		/// <summary>
		/// Takes the given token. A missing token is reported where it should stand: just after
		/// the token before it.
		/// </summary>
		private void Expect( string token )
		{
			if( _token != token )
				throw Error( String.Format( "Expected '{0}' but found '{1}'.", token, _token ?? "end of file" ), _endLine, _endColumn );
			Next();
		}

		private EntityCompilationException Error( string message, int line, int column )
		{
			return new EntityCompilationException( message, new EntityElement( _fileName, line, column ) );
		}

		/// <summary>
		/// Moves to the next token: a name (letters, digits, '_' and '.'), or a single character.
		/// White space and // comments are skipped. At the end of the text the token is null.
		/// </summary>
		private void Next()
		{
			_endLine = _line;
			_endColumn = _column;
			while( _position < _text.Length )
			{
				if( _text[_position] == '/' && _position + 1 < _text.Length && _text[_position + 1] == '/' )
				{
					while( _position < _text.Length && _text[_position] != '\n' )
						Advance();
				}
				else if( Char.IsWhiteSpace( _text[_position] ) )
					Advance();
				else
					break;
			}

			_tokenLine = _line;
			_tokenColumn = _column;
			if( _position >= _text.Length )
			{
				_token = null;
				return;
			}

			StringBuilder token = new StringBuilder();
			do
			{
				token.Append( _text[_position] );
				Advance();
			}
			while( IsNameChar( token[0] ) && _position < _text.Length && IsNameChar( _text[_position] ) );
			_token = token.ToString();
		}

		private static bool IsNameChar( char c )
		{
			return Char.IsLetterOrDigit( c ) || c == '_' || c == '.';
		}

		private void Advance()
		{
			if( _text[_position] == '\n' )
			{
				_line++;
				_column = 1;
			}
			else
				_column++;
			_position++;
		}
	}
}
