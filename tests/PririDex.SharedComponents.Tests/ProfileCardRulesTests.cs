/*
 * Covers two profile card rules. ProfileCardFormulaTests gives one NAME control a right for group
 * 1 that is conditioned by rights XML over STATUS and OTHER. It loads data for a user in that
 * group and reads the control's resulting right. ProfileCardTableDataInputTests checks
 * SmTableData.TryConvertInput. The Fake helpers, used by other test classes as well, build
 * DispatchProxy instances answered by a delegate.
 */
using System.Globalization;
using System.Reflection;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.ProfileCard.PcControls;

namespace PririDex.SharedComponents.Tests;

// A profile card control with a conditioned right: the condition (rights XML) becomes an NCalc
// formula over the object's values, evaluated whenever the card gets data.
public class ProfileCardFormulaTests
{
    /// <summary>
    /// One condition row on STATUS: the placeholders take the operator and value, and tests append
    /// further rows as text.
    /// </summary>
    private const string Status = "<ROW CONNECTOR=\"AND\" COL_NAME=\"STATUS\" OPERATOR=\"{0}\" VALUE=\"{1}\"/>";

    /// <summary>
    /// REQUIRED gives Required when met and EditRight when not, and VISIBLE gives ReadRight when
    /// met. An empty VALUE matches a null STATUS, and a VALUE naming a column, here OTHER, is
    /// compared with that column's value.
    /// </summary>
    [Theory]
    [InlineData("REQUIRED", "Equal", "open", "open", "", PcRightType.Required)]
    [InlineData("REQUIRED", "Equal", "open", "closed", "", PcRightType.EditRight)]
    [InlineData("REQUIRED", "NotEqual", "closed", "open", "", PcRightType.Required)]
    [InlineData("REQUIRED", "Equal", "", null, "", PcRightType.Required)]
    [InlineData("REQUIRED", "Equal", "OTHER", "x", "x", PcRightType.Required)]
    [InlineData("VISIBLE", "Equal", "open", "open", "", PcRightType.ReadRight)]
    public void Conditioned_right_follows_the_condition_on_the_objects_values(
        string right, string op, string value, string? status, string other, PcRightType expected)
    {
        var rows = string.Format(Status, op, value);

        Assert.Equal(expected, RightAfterLoading(right, rows, status, other));
    }

    /// <summary>
    /// The second row's connector joins it to the first. With OR, STATUS b alone meets the
    /// condition. With AND, OTHER must also be b, so c fails and gives EditRight.
    /// </summary>
    [Theory]
    [InlineData("OR", "STATUS", "b", "c", PcRightType.Required)]
    [InlineData("AND", "OTHER", "a", "c", PcRightType.EditRight)]
    [InlineData("AND", "OTHER", "a", "b", PcRightType.Required)]
    public void Rows_of_a_condition_are_joined_by_their_connector(string connector, string column, string status, string other, PcRightType expected)
    {
        var rows = string.Format(Status, "Equal", "a")
                   + $"<ROW CONNECTOR=\"{connector}\" COL_NAME=\"{column}\" OPERATOR=\"Equal\" VALUE=\"b\"/>";

        Assert.Equal(expected, RightAfterLoading("REQUIRED", rows, status, other));
    }

    /// <summary>
    /// Returns the right of the single control on the first page after SetData, the point at which
    /// the condition is evaluated.
    /// </summary>
    private static PcRightType RightAfterLoading(string right, string rows, string? status, string other)
    {
        var cls = new Class
        {
            Id = 10, Name = "Auftrag",
            Columns = [new ClassColumn { Name = "NAME" }, new ClassColumn { Name = "STATUS" }, new ClassColumn { Name = "OTHER" }]
        };
        var control = new PcControl
        {
            Type = 2, ColumnName = "NAME",
            GroupRights =
            [
                new PcGroupRight
                {
                    GroupId = 1,
                    ControlRights = [new PcControlRight { Right = PcRightType.ConditionedRight, Condition = $"<RIGHTS><RIGHT TAPE=\"{right}\">{rows}</RIGHT></RIGHTS>" }]
                }
            ]
        };
        var card = new PririDex.Common.Objects.ProfileCard.ProfileCard { TabPages = [new PcTabPage { Controls = [control] }] };
        // Membership in group 1 makes the control's group right apply to this user.
        var user = new User { Groups = [new Group { Id = 1 }] };
        var model = new ProfileCardModel(Fake<IAccountManagement>(m => m.Name == "GetUser" ? user : null),
            new ClassManager { AllClasses = [cls] }, card, Fake<ISeltavanClientClient>(_ => null), null!, cls.Id);

        model.ObjDataModel.SetData(new Dictionary<string, object> { ["NAME"] = "n", ["STATUS"] = status!, ["OTHER"] = other });

        return model.CardPages[0].Controls[0].ControlRight;
    }

    internal static T Fake<T>(Func<MethodInfo, object?> answer) where T : class => Fake<T>((m, _) => answer(m));

    internal static T Fake<T>(Func<MethodInfo, object?[]?, object?> answer) where T : class
    {
        // DispatchProxy.Create builds a T whose calls run through an Answering instance; the cast
        // through object reaches that instance to set its delegate.
        var proxy = DispatchProxy.Create<T, Answering>();
        ((Answering)(object)proxy).Answer = answer;
        return proxy;
    }

    public class Answering : DispatchProxy
    {
        public Func<MethodInfo, object?[]?, object?> Answer { get; set; } = (_, _) => null;

        /// <summary>
        /// Turns a null answer into something callers can use. Value return types get a default
        /// instance and Task gets a completed task. Task&lt;T&gt; gets FromResult(null), built by
        /// reflection, so unanswered async members still complete. Void and reference returns stay
        /// null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var result = Answer(method!, args);
            var type = method!.ReturnType;
            if (result is null && type.IsValueType && type != typeof(void))
                return Activator.CreateInstance(type);
            if (result is null && type == typeof(Task))
                return Task.CompletedTask;
            if (result is null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0])
                    .Invoke(null, [null]);
            return result;
        }
    }
}

// The table-data control turns an edited cell into the value it stores.
public class ProfileCardTableDataInputTests
{
    /// <summary>
    /// A numeric text becomes a double and bad text is refused. An empty input is accepted as null,
    /// a string cell keeps the text as is, and a bool cell takes the bool.
    /// </summary>
    [Theory]
    [InlineData(1.5, "2.5", true, 2.5)]
    [InlineData(1.5, "abc", false, null)]
    [InlineData(1.5, "", true, null)]
    [InlineData("x", "12", true, "12")]
    [InlineData(false, true, true, true)]
    public void Edited_cells_keep_the_type_of_the_cell(object original, object input, bool taken, object? expected)
    {
        // Invariant culture makes "2.5" parse with a dot as the decimal separator, whatever
        // culture the machine uses.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        Assert.Equal(taken, SmTableData.TryConvertInput(original, input, out var value));
        Assert.Equal(expected, value);
    }
}
