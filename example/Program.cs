/*
 * Runs each library call once against the connection named by DataBaseConnectionUsed. It creates a
 * Products table, inserts three rows one at a time, counts them and reads them back sorted by
 * price. It then inserts two more rows in one transaction, counts again and passes three texts to
 * ParseMessage. Every command comes from Command, which takes it from the shared connection so
 * that it matches that connection's provider; Insert adds its values as parameters.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using VALBEZA.Data.Common;

// Uses the library as a calling program would, against the connection that SelectedConnection names.
class Program
{
    static DataBaseConnection connection;

    static DbCommand Command(string sql)
    {
        DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        return command;
    }

    static DbCommand Insert(int id, string name, double price)
    {
        // The cast holds only while the connection's command is a SqlCommand, as it is for a
        // SqlClient entry; any other command class makes it throw.
        var command = (SqlCommand)Command("INSERT INTO Products VALUES (@id, @name, @price)");
        command.Parameters.AddWithValue("@id", id);
        command.Parameters.AddWithValue("@name", name);
        command.Parameters.AddWithValue("@price", price);
        return command;
    }

    static void Main()
    {
        connection = new DataBaseConnection(DataBaseFactory.DataBaseConnectionUsed);
        Console.WriteLine("Connection: " + connection.Name + " (" + connection.Type + ")");
        connection.RunCommandNonQuery(Command("CREATE TABLE Products (id INTEGER, name TEXT, price REAL)"));
        string[] names = { "Pen", "Ink", "Paper" };
        double[] prices = { 1.5, 4.25, 3 };
        for (int i = 0; i < names.Length; i++)
            Console.WriteLine("Insert " + names[i] + ": " + connection.RunCommandNonQuery(Insert(i + 1, names[i], prices[i])));
        Console.WriteLine("Count: " + connection.RunExecuteScalar(Command("SELECT COUNT(*) FROM Products")));
        DataTable table = connection.ReturnTable(Command("SELECT id, name, price FROM Products ORDER BY price DESC"), "Products");
        foreach (DataRow row in table.Rows)
            Console.WriteLine(table.TableName + ": " + row["id"] + " " + row["name"] + " " + row["price"]);
        // If the transaction succeeds, the count printed next goes from 3 to 5.
        Console.WriteLine("Transaction: " + connection.RunTransaction(new[] { Insert(4, "Stapler", 7.5), Insert(5, "Clip", 0.1) }));
        Console.WriteLine("Count: " + connection.RunExecuteScalar(Command("SELECT COUNT(*) FROM Products")));
        // "12#Saved" gives true with code 12 and message Saved. The other two give false, so the
        // line prints only the flag.
        foreach (string text in new[] { "12#Saved", "Saved", "x#Saved" })
        {
            int code = 0;
            string message = "";
            bool parsed = DataBaseFactory.ParseMessage(text, ref code, ref message);
            Console.WriteLine("ParseMessage(\"" + text + "\"): " + parsed + (parsed ? ", code " + code + ", message " + message : ""));
        }
    }
}
