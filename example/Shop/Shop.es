// The entities of a small shop: customers and their orders.
namespace Shop
{
    entity Customer
    {
        field id auto int Id;
        field required string Name;
        relationship Order Orders on CustomerId;
    }

    entity Order
    {
        field id auto int Id;
        field int CustomerId;
        field required string Product;
        field decimal Total;
    }
}
