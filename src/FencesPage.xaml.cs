/*
 * A Xamarin.Forms page that lists geofences, draws them on a map, and lets the user create, edit,
 * delete and assign devices to them, saving each change through App.Api.UpdateFence. Choosing a
 * fence in the list leaves edit mode through the IsEditing setter, which calls SelectFence to copy
 * that fence into mEditFence and fill the form. NewFence_Tapped instead builds an unsaved
 * mNewFence, puts it on the map and enters edit mode. While mNewFence is set, Save and the shape
 * toggle act on it; otherwise they act on the selected fence and mEditFence. After a successful
 * save or delete, RefreshFences reloads the list from the API and selects a fence again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Maps;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using PCLStorage;

namespace GPSTracking
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FencesPage : ContentPage
	{
		/// <summary>
		/// The fences shown in both the list and the map; RefreshFences replaces it with
		/// App.Api.Fences.
		/// </summary>
		List<Fence> mFences;
		/// <summary>
		/// Device dbIDs, held as strings, assigned to the fence in the form; both device pickers
		/// are rebuilt from it.
		/// </summary>
		List<string> mAppliesToDevices;
		/// <summary>
		/// An unsaved fence; while it is non-null, Save creates a fence instead of updating the
		/// selected one.
		/// </summary>
		Fence mNewFence;
		bool mIsEditing;
		/// <summary>
		/// A working copy of the selected fence; Save takes Path and Radius from it rather than
		/// from the list item.
		/// </summary>
		Fence mEditFence;
		bool mSatellite;
		/// <summary>
		/// Set only when a Center is passed in; NewFence_Tapped uses it when the map reports a 0,0
		/// position.
		/// </summary>
		Location mLocation;

		public event EventHandler FencesUpdated;

		public FencesPage(List<Fence> Fences, Coordinates Center)
		{
			InitializeComponent();

			LoadPage(Fences, Center);
		}

		void LoadPage(List<Fence> Fences, Coordinates Center)
		{
			TapGestureRecognizer lTap = new TapGestureRecognizer();

			try
			{
				On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);

				FencesMap.IsVisible = false;
				FencesMap.IsVisible = true;

				mFences = Fences;

				lTap.Tapped += Back_Tapped;
				imgBack.GestureRecognizers.Add(lTap);

				lTap = new TapGestureRecognizer();
				lTap.Tapped += Expand_Tapped;
				imgExpand.GestureRecognizers.Add(lTap);

				lTap = new TapGestureRecognizer();
				lTap.Tapped += RemoveDevice_Tapped;
				imgRemoveDevice.GestureRecognizers.Add(lTap);

				lTap = new TapGestureRecognizer();
				lTap.Tapped += NewFence_Tapped;
				imgNew.GestureRecognizers.Add(lTap);

				lTap = new TapGestureRecognizer();
				lTap.Tapped += MapType_Tapped;
				imgMapType.GestureRecognizers.Add(lTap);
				imgMapType.Source = ImageSource.FromStream(() =>
				{
					return new System.IO.MemoryStream(Convert.FromBase64String(App.SatelliteBase64(mSatellite)));
				});

				lTap = new TapGestureRecognizer();
				lTap.Tapped += Map_Tapped;
				FencesMap.GestureRecognizers.Add(lTap);

				// With a null Center the map is not moved and mLocation stays null, so a new fence
				// has no fallback position.
				if (Center != null)
				{
					FencesMap.MoveToRegion(MapSpan.FromCenterAndRadius(
						new Position(Center.Latitude, Center.Longitude), Distance.FromMeters(100)));
					mLocation = new Location() { Latitude = Center.Latitude, Longitude = Center.Longitude };
				}

				// The list is copied so a placeholder with dbID 0 can sit at index 0;
				// CmbAddDevice_SelectedIndexChanged ignores dbID 0, so index 0 serves as the
				// prompt.
				List<CMDevice> lDevices = App.Api.Devices.ToList();
				CMDevice lDevice = new CMDevice() { dbID = 0 };
				lDevice.Name = "Add Device";
				lDevices.Insert(0, lDevice);
				cmbAddDevice.ItemsSource = lDevices;

				FencesMap.IsFenceMap = true;
				FencesMap.FenceSelected += FencesMap_FenceSelected;

				lvwFences.ItemsSource = Fences;

				// An empty list leaves nothing selected; Save, Delete and RemoveDevice_Tapped then
				// do nothing, since each needs a selected Fence.
				if (Fences.Count > 0)
				{
					lvwFences.SelectedItem = Fences[0];
				}
			}
			catch (Exception)
			{
			}
		}

		void FencesMap_FenceSelected(Fence Fence)
		{
			// A null fence hides the name label and collapses grid row 0; otherwise the row is 20
			// units tall.
			if (Fence == null)
			{
				lblFenceName.IsVisible = false;
			}
			else
			{
				lblFenceName.Text = Fence.Name;
				lblFenceName.IsVisible = true;
			}

			BaseGrid.RowDefinitions[0].Height = lblFenceName.IsVisible ? new GridLength(20, GridUnitType.Absolute) : new GridLength(0, GridUnitType.Absolute);
		}

		void MapType_Tapped(object sender, EventArgs e)
		{
			try
			{
				mSatellite = !mSatellite;

				if (mSatellite)
				{
					FencesMap.MapType = Xamarin.Forms.Maps.MapType.Satellite;
				}
				else
				{
					FencesMap.MapType = Xamarin.Forms.Maps.MapType.Street;
				}

				// The icon is rebuilt so it matches the new value of mSatellite.
				imgMapType.Source = ImageSource.FromStream(() =>
				{
					return new System.IO.MemoryStream(Convert.FromBase64String(App.SatelliteBase64(mSatellite)));
				});
			}
			catch (Exception ex)
			{
				App.Api.ErrorHandler(ex.Message + " occurred while attempting to change map type");
			}
		}

		void Map_Tapped(object sender, EventArgs e)
		{

		}

		void NewFence_Tapped(object sender, EventArgs e)
		{
			try
			{
				// A second tap does nothing while an unsaved fence exists.
				if (mNewFence == null)
				{
					if (mEditFence != null)
					{
						// Leaving edit mode first ends map editing of mEditFence and lets
						// SelectFence reset the form before it is cleared below.
						IsEditing = false;
					}

					mNewFence = new Fence();
					mNewFence.Path = new List<Location>();
					Position lPos;

					// The visible region's center is used when there is one; otherwise the map's
					// own Center is used.
					if (FencesMap.VisibleRegion == null)
					{
						lPos = FencesMap.Center;
					}
					else
					{
						lPos = FencesMap.VisibleRegion.Center;
					}

					if (mLocation != null && lPos.Latitude == 0 && lPos.Longitude == 0)
					{
						lPos = new Position(mLocation.Latitude, mLocation.Longitude);
					}
					mNewFence.Path.Add(new Location() { Latitude = lPos.Latitude, Longitude = lPos.Longitude });
					// 100 m marks a circle, which matches chkCircle being switched on below.
					mNewFence.RadiusMetres = 100;

					// Clearing mEditFence makes the IsEditing setter below pick mNewFence.
					mEditFence = null;
					chkCircle.IsToggled = true;
					FenceShape.IsVisible = true;
					txtName.Text = "";
					txtDescription.Text = "";
					chkEnter.IsToggled = false;
					chkExit.IsToggled = false;
					mAppliesToDevices = new List<string>();
					List<CMDevice> lDevices = new List<CMDevice>();
					cmbDevices.ItemsSource = null;
					cmbDevices.ItemsSource = lDevices;
					imgRemoveDevice.IsVisible = false;
					cmbAddDevice.SelectedIndex = 0;

					FencesMap.AddFence(mNewFence);

					// The setter shows btnDelete and sets btnEdit's span to 1, so the two lines
					// after it must run later to hide Delete and stretch Edit over both columns.
					IsEditing = true;

					btnDelete.IsVisible = false;
					Xamarin.Forms.Grid.SetColumnSpan(btnEdit, 2);
					FencesMap.SetCenter(new Position(mNewFence.Path[0].Latitude, mNewFence.Path[0].Longitude));
				}

			}
			catch (Exception)
			{

			}
		}

		void RemoveDevice_Tapped(object sender, EventArgs e)
		{
			// Nothing happens unless a fence is selected in the list, even while a new fence is
			// being created.
			if (lvwFences.SelectedItem is Fence)
			{
				if (cmbDevices.SelectedItem is CMDevice)
				{
					CMDevice lDevice = (CMDevice)cmbDevices.SelectedItem;
					mAppliesToDevices.Remove(lDevice.dbID.ToString());
					// The picker keeps the order of App.Api.Devices and shows only devices whose
					// dbID is still in mAppliesToDevices.
					List<CMDevice> lDevices = App.Api.Devices.Where(x => mAppliesToDevices.Exists(y => y == x.dbID.ToString())).ToList();
					cmbDevices.ItemsSource = null;
					cmbDevices.ItemsSource = lDevices;

					if (cmbDevices.Items.Count > 0)
					{
						cmbDevices.SelectedIndex = 0;
						imgRemoveDevice.IsVisible = true;
					}
					else
					{
						imgRemoveDevice.IsVisible = false;
					}
				}
			}
		}

		void Expand_Tapped(object sender, EventArgs e)
		{
			FenceMenu.IsVisible = !FenceMenu.IsVisible;
			// The expand arrow turns 180 degrees while the menu is open.
			imgExpand.Rotation = FenceMenu.IsVisible ? 180 : 0;
		}

		void Back_Tapped(object sender, EventArgs e)
		{
			try
			{
				// RefreshFences is async void and is not awaited, so the modal is popped while the
				// reload is still running.
				RefreshFences();

				Application.Current.MainPage.Navigation.PopModalAsync();
			}
			catch
			{
			}
		}

		bool IsEditing
		{
			get
			{
				return mIsEditing;
			}
			set
			{
				// The target is mNewFence if one exists, otherwise mEditFence.
				Fence lFence = null;

				try
				{
					if (mNewFence == null)
					{
						lFence = mEditFence;
					}
					else
					{
						lFence = mNewFence;
					}

					mIsEditing = value;

					if (mIsEditing)
					{
						// Row 2 of MapGrid holds the edit panel and gets a 2* height while
						// editing.
						MapGrid.RowDefinitions[2].Height = new GridLength(2, GridUnitType.Star);
						FencesMap.EditFence(lFence, true);
						btnEdit.Text = "Cancel";
					}
					else
					{
						FenceShape.IsVisible = false;
						if (mNewFence != null)
						{
							// An unsaved fence is taken off the map when editing ends.
							FencesMap.RemoveFence(mNewFence);
						}
						MapGrid.RowDefinitions[2].Height = new GridLength(0, GridUnitType.Absolute);
						FencesMap.EditFence(lFence, false);
						// SelectFence rebuilds mEditFence from the list selection, so unsaved
						// changes to the edit copy are dropped.
						SelectFence();
						btnEdit.Text = "Edit";
					}

					// In both modes the name label's row is collapsed, rows 1 and 2 are split
					// equally, Delete is shown and Edit covers one column.
					lblFenceName.IsVisible = !mIsEditing;
					BaseGrid.RowDefinitions[0].Height = new GridLength(0, GridUnitType.Absolute);
					BaseGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
					BaseGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);

					Xamarin.Forms.Grid.SetColumnSpan(btnEdit, 1);
					btnDelete.IsVisible = true;
				}
				catch (Exception)
				{
				}
			}
		}

		void SelectFence()
		{
			Fence lFence;

			try
			{
				if (mNewFence != null)
				{
					FencesMap.RemoveFence(mNewFence);
				}

				mNewFence = null;

				if (lvwFences.SelectedItem is Fence)
				{
					lFence = (Fence)lvwFences.SelectedItem;
					// The fence is copied field by field and its path point by point, so later
					// changes to mEditFence.Path leave the list's fence as it was.
					mEditFence = new Fence();
					mEditFence.DBID = lFence.DBID;
					mEditFence.Name = lFence.Name;
					mEditFence.Description = lFence.Description;
					mEditFence.Radius = lFence.Radius;
					mEditFence.EffectiveRadius = lFence.EffectiveRadius;
					mEditFence.EffectiveCenter = lFence.EffectiveCenter;
					mEditFence.Path = new List<Location>();

					foreach (Location lLoc in lFence.Path)
					{
						mEditFence.Path.Add(new Location() { Latitude = lLoc.Latitude, Longitude = lLoc.Longitude });
					}

					// The map zooms to the fence's effective center, with its effective radius in
					// metres.
					FencesMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(mEditFence.EffectiveCenter.Latitude, mEditFence.EffectiveCenter.Longitude), Distance.FromMeters(mEditFence.EffectiveRadius)));

					txtName.Text = lFence.Name;
					txtDescription.Text = lFence.Description;
					chkEnter.IsToggled = lFence.AlertOnEntry;
					chkExit.IsToggled = lFence.AlertOnExit;
					// A fresh list is made so that adding or removing devices does not change
					// lFence.AppliesToDevices.
					mAppliesToDevices = new List<string>();
					mAppliesToDevices.AddRange(lFence.AppliesToDevices);

					cmbDevices.ItemsSource = null;
					// IDs with no match in App.Api.Devices stay in mAppliesToDevices but are not
					// shown.
					List<CMDevice> lDevices = App.Api.Devices.Where(x => mAppliesToDevices.Exists(y => y == x.dbID.ToString())).ToList();
					cmbDevices.ItemsSource = lDevices;

					if (lDevices.Count == 0)
					{
						imgRemoveDevice.IsVisible = false;
					}
					else
					{
						cmbDevices.SelectedIndex = 0;
						imgRemoveDevice.IsVisible = true;
					}

					// The add picker goes back to its placeholder and the menu is collapsed.
					cmbAddDevice.SelectedIndex = 0;
					FenceMenu.IsVisible = false;
					imgExpand.Rotation = 0;
				}
			}
			catch (Exception)
			{
			}
		}

		void LvwFences_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			// Any change of selection ends editing, and through the setter reloads the form for
			// the newly selected fence.
			IsEditing = false;
		}

		void ContentPage_Appearing(object sender, EventArgs e)
		{
			// The map is given the current fence list each time the page appears.
			FencesMap.Fences = mFences;
		}

		void ContentPage_Disappearing(object sender, EventArgs e)
		{
			// When an iOS swipe closed this page, pop its modal, which the swipe left open.
			if (ApiAccess.IsIOSSwipe && Application.Current.MainPage.Navigation.ModalStack.Count > 0)
			{
				Application.Current.MainPage.Navigation.PopModalAsync();
			}
		}

		void Edit_Clicked(object sender, EventArgs e)
		{
			IsEditing = !IsEditing;

			// mNewFence is cleared after the toggle, so later saves and shape changes treat the
			// form as an existing fence.
			mNewFence = null;
		}

		async void Delete_Clicked(object sender, EventArgs e)
		{
			Fence lFence;

			Boolean lResult;

			if (lvwFences.SelectedItem is Fence)
			{
				// Deletion is sent as an update of a copy with Delete set; on failure no message
				// is shown.
				lFence = Fence.Copy((Fence)lvwFences.SelectedItem);
				Boolean lDelete = await Application.Current.MainPage.DisplayAlert("", "Are you sure you want to delete fence '" + lFence.Name + "'", "Confirm", "Cancel");
				if (lDelete)
				{
					lFence.Delete = true;
					lResult = await App.Api.UpdateFence(lFence);
					if (lResult)
					{
						await Application.Current.MainPage.DisplayAlert("", "Fence successfully deleted", "OK");
						// After the reload the deleted ID is no longer found, so RefreshFences
						// selects the last fence.
						RefreshFences();
					}
				}
			}
		}

		async void RefreshFences()
		{
			Fence lSelectedFence = null;
			int lFenceID = 0;
			Boolean lResult;

			try
			{
				mNewFence = null;

				if (lvwFences.SelectedItem is Fence)
				{
					lSelectedFence = (Fence)lvwFences.SelectedItem;
					// A null DBID counts as 0, which skips reselection by ID.
					lFenceID = lSelectedFence.DBID == null ? 0 : lSelectedFence.DBID.Value;
				}

				// If the load fails, the list, the map and the selection stay unchanged.
				lResult = await App.Api.GetFences();
				if (lResult)
				{
					mFences = App.Api.Fences;
					FencesMap.Fences = mFences;
					// The source is set to null first so the list is refilled from the new
					// collection.
					lvwFences.ItemsSource = null;
					lvwFences.ItemsSource = mFences;
					FencesUpdated?.Invoke(this, EventArgs.Empty);

					if (lFenceID > 0 && mFences.Exists(x => x.DBID == lFenceID))
					{
						lvwFences.SelectedItem = mFences.Find(x => x.DBID == lFenceID);
					}
					else if (mFences.Count > 0)
					{
						// The selected fence is gone (deleted), so the last one is selected.
						lvwFences.SelectedItem = mFences[mFences.Count - 1];
					}
				}
			}
			catch (Exception)
			{
			}
		}

		void CmbAddDevice_SelectedIndexChanged(object sender, EventArgs e)
		{
			CMDevice lDevice;

			try
			{
				if (cmbAddDevice.SelectedItem is CMDevice)
				{
					lDevice = (CMDevice)cmbAddDevice.SelectedItem;
					// The placeholder (dbID 0) and devices already assigned are ignored.
					if (lDevice.dbID > 0 && !mAppliesToDevices.Exists(x => x == lDevice.dbID.ToString()))
					{
						mAppliesToDevices.Add(lDevice.dbID.ToString());
						cmbDevices.ItemsSource = null;
						List<CMDevice> lDevices = App.Api.Devices.Where(x => mAppliesToDevices.Exists(y => y == x.dbID.ToString())).ToList();
						cmbDevices.ItemsSource = lDevices;
						cmbDevices.SelectedIndex = cmbDevices.Items.Count - 1;
						imgRemoveDevice.IsVisible = true;
					}
				}

				// Going back to the placeholder lets the picker act as an action; this fires the
				// handler again, where dbID 0 makes that call a no-op.
				cmbAddDevice.SelectedIndex = 0;
			}
			catch (Exception)
			{
			}
		}

		async void Save_Clicked(object sender, EventArgs e)
		{
			try
			{
				// With no unsaved fence, the selected fence is updated through a copy that takes
				// the form values and mEditFence's path and radius.
				if (mNewFence == null)
				{
					if (lvwFences.SelectedItem is Fence)
					{
						Fence lSelected = Fence.Copy((Fence)lvwFences.SelectedItem);
						lSelected.Name = txtName.Text;
						lSelected.Description = txtDescription.Text;
						lSelected.AlertOnEntry = chkEnter.IsToggled;
						lSelected.AlertOnExit = chkExit.IsToggled;
						// The fence is given the same list instance that mAppliesToDevices holds.
						lSelected.AppliesToDevices = mAppliesToDevices;
						lSelected.Path = mEditFence.Path;
						lSelected.Radius = mEditFence.Radius;

						Boolean lResult = await App.Api.UpdateFence(lSelected);
						if (lResult)
						{
							await Application.Current.MainPage.DisplayAlert("", "Fence successfully saved", "OK");
							RefreshFences();
						}
						else
						{
							await Application.Current.MainPage.DisplayAlert("", "Unable to save fence at the moment. Please check your network connection.", "OK");
						}
					}
				}
				else
				{
					mNewFence.Name = txtName.Text;
					mNewFence.Description = txtDescription.Text;
					mNewFence.AlertOnEntry = chkEnter.IsToggled;
					mNewFence.AlertOnExit = chkExit.IsToggled;
					mNewFence.AppliesToDevices = mAppliesToDevices;

					Boolean lResult = await App.Api.UpdateFence(mNewFence);
					if (lResult)
					{
						await Application.Current.MainPage.DisplayAlert("", "Fence successfully created", "OK");
						// Edit mode is left while mNewFence is still set, so the new fence is taken
						// off the map and out of edit before RefreshFences reloads the saved list.
						IsEditing = false;
						RefreshFences();
					}
					else
					{
						await Application.Current.MainPage.DisplayAlert("", "Unable to save fence at the moment. Please check your network connection.", "OK");
					}
				}
			}
			catch (Exception)
			{
			}
		}

		void ChkCircle_Toggled(object sender, ToggledEventArgs e)
		{
			if (mNewFence != null && IsEditing)
			{
				// A 100 m radius marks a circle and 0 a polygon; only an unsaved new fence can
				// change shape.
				mNewFence.RadiusMetres = chkCircle.IsToggled ? 100 : 0;
				FencesMap.SetFenceType(mNewFence, chkCircle.IsToggled);
			}
		}
	}
}
