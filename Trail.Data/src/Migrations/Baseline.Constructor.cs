/*
 * Gives the Baseline migration class an explicit public parameterless constructor whose body is
 * empty.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Trail.Data.Migrations
{
    public partial class Baseline : Migration
    {
        public Baseline()
        {
        }
    }
}
